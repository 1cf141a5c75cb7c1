/*
 * Builds, for a set of patient codes, a PostgreSQL binary COPY of each synchronized table's rows
 * for those patients and returns the bytes per table in a Box. Each code in Box.Codes carries
 * either an empty value or a timestamp. When no code has a timestamp, every matching row is
 * copied. Otherwise each table gets a two-part UNION ALL: all rows for codes without a timestamp,
 * and only newer rows for the others. The work runs in a transaction opened here unless the caller
 * passes BeginTransaction, and it is rolled back when the reply reaches the configured gRPC size
 * limit. DebugCheckTable and get_table_primaryKeys load such bytes back into a {table}_memory
 * table on the shared connection to inspect them.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using NewRRS;
using Google.Protobuf;
using Newtonsoft.Json;
using System.Text;
using Microsoft.Extensions.Logging;

    public partial class MilleRRS:RRS
    {
        /// <summary>
        /// Doubles single quotes so the value can sit inside an SQL string literal; for example a'b
        /// becomes a''b. A null value gives back null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Reads these keys from b.Parameters: BeginTransaction; NoDelStory (yes or si drops
        /// delstory); SyncPrescriptionsEnabled (yes adds app_queue); attachments; and
        /// NotCheckMaxSizeExceed (true skips the size check). The reply holds one Data entry per
        /// table whose query ran. It also holds attachment addresses as keys of Codes.
        /// </summary>
        public override async Task<Box> emit_patients(Box b)
        {
            // Stays true only on the early return; otherwise it is recomputed below, and it also
            // picks the mode wording of both log messages.
            bool flag_all_data = true;
            Box return_value = new Box();

            // Declared outside the try so the catch can log the last COPY or query text that was
            // built.
            string sql_copy="";
            
            // Start of the whole call, used for the execution time in the final information log.
            DateTime start = DateTime.Now;
            MillewinDB DB = MillewinDB.GetIstance();

            NpgsqlTransaction transaction=null;
            NpgsqlCommand command = null;

            // A caller that passes BeginTransaction runs this inside its own transaction.
            // transaction then stays null, and every commit or rollback below is skipped.
            if (!b.Parameters.ContainsKey("BeginTransaction"))
            {
                transaction = connection.BeginTransaction();

            }
            try {

                // With no codes nothing is queried: a transaction opened above is committed at
                // once and an empty Box is returned.
                if (b.Codes.Keys.Count == 0)
                {
                    if (transaction != null)
                        await transaction.CommitAsync();
                    return return_value;
                }
                // Check if table must copy all data
                flag_all_data = !b.Codes.Any(code => !string.IsNullOrEmpty(code.Value));

                // The list from MillewinDB sets which tables are emitted and in what order. ToList
                // makes a separate list, so delstory can be removed for this call only.
                List <string> tables= DB.get_List_Sincro_Tables().ToList();
                // The value is lower-cased before the comparison, so Yes, YES or Si also drop
                // delstory.
                if (b.Parameters.ContainsKey("NoDelStory"))
                {
                    if (b.Parameters["NoDelStory"].ToLower()== "yes" || b.Parameters["NoDelStory"].ToLower() == "si")
                        tables.Remove("delstory");
                }

                foreach (string table in tables)
                {

                    // A table with an empty DDL column list is skipped entirely and gets no entry
                    // in Data.
                    string Columns = DB.get_DDL_Columns(table);
                    if (!String.IsNullOrEmpty(Columns))
                    {
                        string select = "";                    
                        
                        // Incremental mode: at least one code carries a timestamp. Each query puts
                        // the codes into a codice_filtri VALUES list with a typed timestamp. The
                        // first UNION ALL half takes every row for codes whose timestamp is null,
                        // the second only rows whose time_last is later, so a code never matches
                        // both halves.
                        if (!flag_all_data)
                        {
                            select = "";

                            // famiglie rows are reached through nos_002.cod_fam. DISTINCT removes
                            // the repeats when several requested patients share one family.
                            if (table == "famiglie") {
                                // Prefixes the columns with the f alias so names shared with
                                // nos_002, such as cod_fam, are not ambiguous. Example:
                                // a,b,time_last becomes a,f.b,f.time_last here, and after the two
                                // lines below it becomes f.a,f.b, now() expression.
                                var cols = Columns.Replace(",", ",f.");
                                // Each emitted row carries the current Europe/Rome local time in
                                // its time_last column; the stored time_last is still what the
                                // WHERE clauses compare.
                                cols = cols.Replace("f.time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                cols = "f." + cols;
                                // Each code becomes a row like ('code', 'ts'::timestamptz), or
                                // ('code', null::timestamptz) when its value is empty, with both
                                // escaped. Example: code A with no value and code B with time T
                                // give ('A', null::timestamptz),('B', 'T'::timestamptz). So all of
                                // A's families are copied, but only those of B's families changed
                                // after T.
                                select = "WITH codice_filtri (codice_filtrato, time_last) AS (VALUES " + string.Join(",", b.Codes.Select( (code) => "('"+ EscapeSqlLiteral(code.Key) + "', " + (string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz")+ ")"))
                                + @") 
                                                                SELECT DISTINCT " + cols + @"
                                                                FROM 
                                                                    "+table+@" f
                                                                JOIN nos_002 n ON n.cod_fam = f.cod_fam
                                                                JOIN codice_filtri cf ON n.codice = cf.codice_filtrato
                                                                WHERE cf.time_last IS NULL  
                                                                UNION ALL
                                                                SELECT DISTINCT " + cols + @"
                                                                FROM 
                                                                    "+table+@" f
                                                                JOIN nos_002 n ON n.cod_fam = f.cod_fam
                                                                JOIN codice_filtri cf ON n.codice = cf.codice_filtrato
                                                                WHERE  f.time_last > cf.time_last";         
                            }
                            else if (table == "app_queue" && b.Parameters["SyncPrescriptionsEnabled"].ToLower() == "yes") {
                                // app_queue is emitted only when SyncPrescriptionsEnabled is yes;
                                // otherwise no branch sets select and the table is skipped. Rows
                                // match on patient_id, not codice.
                                var cols = Columns;
                                cols=cols.Replace("time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                // an SQL condition: taken from this program's settings, never from the request
                                string status = Settings.global.NEWRRS_APPQUEUE_STATUS;

                                // Codes pass through StringToHex, in place of EscapeSqlLiteral,
                                // before being compared with patient_id. Both halves also require
                                // the configured status condition and a date_upd within the last
                                // 30 days.
                                select = "WITH codice_filtri (codice_filtrato, time_last) AS (VALUES " + string.Join(",", b.Codes.Select( (code) => "('"+ code.Key.StringToHex() + "', " + (string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz") + ")"))
                                + @") 
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    " + table + @" t
                                                                JOIN 
                                                                    codice_filtri cf ON t.patient_id = cf.codice_filtrato
                                                                WHERE  t.time_last > cf.time_last  AND "+ status + @" AND date_upd >= now()::timestamptz AT TIME ZONE 'Europe/Rome' -  INTERVAL '30 DAYS' 
                                                                UNION ALL
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    " + table + @" t
                                                                JOIN 
                                                                    codice_filtri cf ON t.patient_id = cf.codice_filtrato
                                                                WHERE cf.time_last IS NULL AND "+ status + @" AND date_upd >= now()::timestamptz AT TIME ZONE 'Europe/Rome' -  INTERVAL '30 DAYS' " ;
                            }
                            else if (table != "app_queue")  {

                                // delstory rows are matched on codice; rows whose tabella is
                                // accorpa_pazienti are never emitted.
                                if (table == "delstory")
                                {
                                    var cols = Columns;
                                    cols=cols.Replace("time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                    select = "WITH codice_filtri  (codice_filtrato, time_last) AS (VALUES " + string.Join(",", b.Codes.Select( (code) => "('"+ EscapeSqlLiteral(code.Key) + "', " + (string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz") + ")"))
                                    + @")
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    " + table + @" t
                                                                JOIN 
                                                                    codice_filtri cf (codice_filtrato, time_last) ON t.codice = cf.codice_filtrato
                                                                WHERE cf.time_last IS NULL   AND tabella != 'accorpa_pazienti'
                                                                UNION ALL
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    " + table + @" t
                                                                JOIN 
                                                                    codice_filtri cf (codice_filtrato, time_last) ON t.codice = cf.codice_filtrato
                                                                WHERE t.time_last > cf.time_last AND tabella != 'accorpa_pazienti'";

                                }
                                else
                                    if (table == "nos_002") {
                                        // nos_002 is joined with pazienti, so a patient's nos_002
                                        // row is sent again when either its own time_last or the
                                        // pazienti time_last is later than the code's timestamp.
                                        var cols = Columns.Replace(",", ",n.");
                                        cols = cols.Replace("n.time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                        cols = "n." + cols;
                                        // With the inner join on pazienti, a nos_002 row whose
                                        // patient has no pazienti row is never emitted.
                                        select = "WITH codice_filtri  (codice_filtrato, time_last) AS (VALUES " + string.Join(",", b.Codes.Select( (code) => "('"+ EscapeSqlLiteral(code.Key) + "', " + (string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz")+ ")"))
                                        + @") 
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    "+table+ @" n
                                                                JOIN pazienti p ON p.codice = n.codice
                                                                JOIN codice_filtri cf ON n.codice = cf.codice_filtrato
                                                                WHERE cf.time_last IS NULL 
                                                                UNION ALL
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    "+table+ @" n
                                                                JOIN pazienti p ON p.codice = n.codice
                                                                JOIN codice_filtri cf ON n.codice = cf.codice_filtrato
                                                                WHERE p.time_last > cf.time_last or n.time_last > cf.time_last " ;
                                    }
                                    else  if (table == "pazienti") {
                                        // Mirror of nos_002: a pazienti row is sent when either
                                        // table changed after the timestamp, so both rows of a
                                        // changed patient are emitted together. A pazienti row
                                        // without a nos_002 row is never emitted.
                                        var cols = Columns.Replace(",", ",p.");
                                        cols = cols.Replace("p.time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");

                                        cols = "p." + cols;
                                        select = "WITH codice_filtri  (codice_filtrato, time_last) AS (VALUES " + string.Join(",", b.Codes.Select( (code) => "('"+ EscapeSqlLiteral(code.Key) + "', " + (string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz")+ ")"))
                                        + @") 
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    "+table+ @" p
                                                                JOIN nos_002 n ON p.codice = n.codice
                                                                JOIN codice_filtri cf ON p.codice = cf.codice_filtrato
                                                                WHERE cf.time_last IS NULL
                                                                UNION ALL
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    " + table+ @" p
                                                                JOIN nos_002 n ON p.codice = n.codice
                                                                JOIN codice_filtri cf ON p.codice = cf.codice_filtrato
                                                                WHERE  p.time_last > cf.time_last or n.time_last > cf.time_last" ;
                                    }
                                    else if (table == "cart_immagini") {
                                        // Both the table name and the prefix are spelled out
                                        // because the query also reads cart_certif under the cc
                                        // alias.
                                        var cols = "cart_immagini." + Columns.Replace(",", ",cart_immagini.");
                                        cols = cols.Replace("cart_immagini.time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                        // A row is left out only when all three hold: tabella is
                                        // cart_certif, tipo is X, and a matching cart_certif row
                                        // exists. That row has the same codice, a rowid equal to
                                        // note, a non-negative numero and the fixed ce_des value.
                                        // The parentheses make the time condition apply to every
                                        // kept row.
                                        select = "WITH codice_filtri  (codice_filtrato, time_last) AS (VALUES " + string.Join(",", b.Codes.Select( (code) => "('"+ EscapeSqlLiteral(code.Key) + "', " + (string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz")+ ")"))
                                        + @") 
                                                SELECT " + cols + @"
                                                  FROM 
                                                    cart_immagini 
                                                JOIN 
                                                    codice_filtri cf ON cart_immagini.codice = cf.codice_filtrato
                                                WHERE
                                                    (
                                                    cart_immagini.tabella <> 'cart_certif'
                                                    OR cart_immagini.tipo <> 'X'
                                                    OR NOT EXISTS ( SELECT 1 
                                                                    FROM cart_certif cc
                                                                    WHERE 
                                                                        cc.codice = cart_immagini.codice 
                                                                        AND (cc.rowid = cart_immagini.note AND cart_immagini.numero >= 0) 
                                                                        AND cc.ce_des = 'Adimed'
                                                                   )
                                                    )
                                                    AND cart_immagini.time_last > cf.time_last
                                                UNION ALL
                                                SELECT " + cols + @"
                                                  FROM 
                                                    cart_immagini 
                                                JOIN 
                                                    codice_filtri cf ON cart_immagini.codice = cf.codice_filtrato
                                                WHERE
                                                    (
                                                    cart_immagini.tabella <> 'cart_certif'
                                                    OR cart_immagini.tipo <> 'X'
                                                    OR NOT EXISTS ( SELECT 1 
                                                                    FROM cart_certif cc
                                                                    WHERE 
                                                                        cc.codice = cart_immagini.codice 
                                                                        AND (cc.rowid = cart_immagini.note AND cart_immagini.numero >= 0) 
                                                                        AND cc.ce_des = 'Adimed'
                                                                   )
                                                    )
                                                    AND cf.time_last IS NULL" ;
                                    } else
                                    {
                                        // All other tables are filtered on their own codice and
                                        // time_last, with no joins.
                                        var cols = Columns;
                                        cols=cols.Replace("time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                        // Same VALUES list as the other branches; the table is
                                        // aliased t for the join condition.
                                        select = "WITH codice_filtri  (codice_filtrato, time_last) AS (VALUES " + string.Join(",", b.Codes.Select( (code) => "('"+ EscapeSqlLiteral(code.Key) + "', " + (string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz")+ ")"))
                                        + @") 
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    "+table+ @" t
                                                                JOIN 
                                                                    codice_filtri cf   ON t.codice = cf.codice_filtrato
                                                                WHERE t.time_last > cf.time_last
                                                                UNION ALL
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    "+table+ @" t
                                                                JOIN 
                                                                    codice_filtri cf   ON t.codice = cf.codice_filtrato
                                                                WHERE cf.time_last IS NULL" ;
                                    }
                            }
                            // app_queue without SyncPrescriptionsEnabled leaves select empty here
                            // and gets no COPY text.
                            if(select!="")
                            {
                                sql_copy = "COPY ( " + select + " ) to STDout  BINARY";
                            }
                        } else {
                            // Full mode: no code has a timestamp, so the VALUES lists hold only
                            // the codes and every matching row is copied with no time filter.
                            select = "";
                            if (table == "famiglie") {
                                var cols = Columns.Replace(",", ",f.");
                                cols = cols.Replace("f.time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                cols = "f." + cols;
                                // Same family join and DISTINCT as in incremental mode, without
                                // the time column in codice_filtri.
                                select = "WITH codice_filtri (codice_filtrato) AS (VALUES " + string.Join(",", b.Codes.Select( (code) => "('"+ EscapeSqlLiteral(code.Key) + "')")) + @")
                                                                SELECT DISTINCT " + cols + @"
                                                                FROM 
                                                                    "+table+@" f
                                                                JOIN nos_002 n ON n.cod_fam = f.cod_fam
                                                                JOIN codice_filtri cf ON n.codice = cf.codice_filtrato";         
                            }
                            else if (table == "app_queue" && b.Parameters["SyncPrescriptionsEnabled"].ToLower() == "yes") {
                                var cols = Columns;
                                cols=cols.Replace("time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                // an SQL condition: taken from this program's settings, never from the request
                                string status = Settings.global.NEWRRS_APPQUEUE_STATUS;

                                // Same app_queue rules as in incremental mode: StringToHex keys,
                                // the configured status and the 30-day date_upd window, with no
                                // time_last filter.
                                select = "WITH codice_filtri (codice_filtrato) AS (VALUES " + string.Join(",", b.Codes.Select( (code) => "('"+ code.Key.StringToHex() + "')")) + @") 
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    " + table + @" t
                                                                JOIN 
                                                                    codice_filtri cf  ON t.patient_id = cf.codice_filtrato
                                                                WHERE  "+ status + @" AND date_upd >= now()::timestamptz AT TIME ZONE 'Europe/Rome' -  INTERVAL '30 DAYS' " ;
                            }
                            else if (table != "app_queue")  {

                                if (table == "delstory")
                                {
                                    var cols = Columns;
                                    cols=cols.Replace("time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                    // delstory still drops accorpa_pazienti rows in full mode.
                                    select = "WITH codice_filtri (codice_filtrato) AS (VALUES " + string.Join(",", b.Codes.Select( (code) => "('"+ EscapeSqlLiteral(code.Key) + "')")) + @") 
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    " + table + @" t
                                                                JOIN 
                                                                    codice_filtri cf  ON t.codice = cf.codice_filtrato
                                                                WHERE tabella != 'accorpa_pazienti'" ;

                                }
                                else
                                    if (table == "cart_immagini") {
                                        var cols = "cart_immagini." + Columns.Replace(",", ",cart_immagini.");
                                        cols = cols.Replace("cart_immagini.time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                        // Same cart_certif exclusion as the incremental query.
                                        // Here the WHERE has only the three OR terms, so they need
                                        // no grouping.
                                        select = "WITH codice_filtri (codice_filtrato) AS (VALUES " + string.Join(",", b.Codes.Select( (code) => "('"+ EscapeSqlLiteral(code.Key) + "')")) + @") 
                                                SELECT " + cols + @"
                                                   FROM 
                                                    cart_immagini 
                                                JOIN 
                                                    codice_filtri cf ON cart_immagini.codice = cf.codice_filtrato
                                                WHERE
                                                    cart_immagini.tabella <> 'cart_certif'
                                                    OR cart_immagini.tipo <> 'X'
                                                    OR NOT EXISTS ( SELECT 1 
                                                                    FROM cart_certif cc
                                                                    WHERE 
                                                                        cc.codice = cart_immagini.codice 
                                                                        AND (cc.rowid = cart_immagini.note AND cart_immagini.numero >= 0) 
                                                                        AND cc.ce_des = 'Adimed'
                                                                   )" ;
                                    } else
                                    {
                                        // In full mode nos_002 and pazienti also take this path,
                                        // so each is copied by codice alone, with no join between
                                        // them.
                                        var cols = Columns;
                                        cols=cols.Replace("time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                        select = "WITH codice_filtri (codice_filtrato) AS (VALUES " + string.Join(",", b.Codes.Select( (code) => "('"+ EscapeSqlLiteral(code.Key) + "')")) + @")
                                                                SELECT " + cols + @"
                                                                FROM 
                                                                    " + table + @" t
                                                                JOIN 
                                                                    codice_filtri cf  ON t.codice = cf.codice_filtrato" ;
                                }
                            }
                        }
                        if(select!="")
                        {
                            // Binary COPY of the query's rows, streamed out in PostgreSQL binary
                            // copy format.
                            sql_copy = "COPY ( " + select + " ) to STDout  BINARY";
                            DateTime time1 = DateTime.Now;
                            

                            // app_queue is copied only when that table exists on this database.
                            // Any other table is queried directly, so a missing one makes the COPY
                            // fail and the whole call go to the catch.
                            if (table != "app_queue" || Tools.checkTableExists(connection, table))
                            {
                                // ByteString.FromStream reads the copy stream to its end. These
                                // bytes are what merge_table later loads with COPY FROM STDIN
                                // BINARY using the same column list.
                                using (var writer = await connection.BeginRawBinaryCopyAsync(sql_copy))
                                {
                                    ByteString ret = ByteString.FromStream(writer);
                                    return_value.Data[table] = ret;
                                }
                            }
                            // The timing covers the existence check and the copy. A table that
                            // takes over 10 seconds is logged as an error with its full SELECT,
                            // and the loop goes on.
                            TimeSpan time = DateTime.Now - time1;
                            if (time.TotalSeconds > 10)
                            {
                                LogMultiLineError("Emit_Patients", table + String.Format(" attention this query take more than 10 seconds Total execution time: {0}", (DateTime.Now - time1).TotalSeconds), select, null);
                            }
                        }
                    }
                }
                // With attachments, the reply's Codes gets the distinct indirizzo values of the
                // patients' cart_immagini rows whose tabella is cart_immagini, cart_accert or
                // cart_descriz. It uses the same null-or-newer timestamp rule as the tables.
                // Values are stored as keys with empty values, so an address found for several
                // codes appears once.
                if (b.Parameters.ContainsKey("attachments"))
                {
                    sql_copy = @"WITH codice_filtri  (codice_filtrato, time_last)  AS (VALUES " +
                                string.Join(",", b.Codes.Select(code => "('" + EscapeSqlLiteral(code.Key) + "', " + (string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz") + ")")) +
                                 @") 
                                                SELECT DISTINCT indirizzo
                                                FROM  cart_immagini 
                                                JOIN  codice_filtri cf ON cart_immagini.codice = cf.codice_filtrato
                                                WHERE (cart_immagini.tabella = 'cart_immagini' or cart_immagini.tabella = 'cart_accert' or cart_immagini.tabella = 'cart_descriz' )                                   
                                                      AND  cart_immagini.time_last > cf.time_last
                                                UNION ALL   
                                                SELECT DISTINCT indirizzo
                                                FROM  cart_immagini 
                                                JOIN  codice_filtri cf ON cart_immagini.codice = cf.codice_filtrato
                                                WHERE (cart_immagini.tabella = 'cart_immagini' or cart_immagini.tabella = 'cart_accert' or cart_immagini.tabella = 'cart_descriz' )                                   
                                                      AND cf.time_last IS NULL";

                    // A plain reader command on the shared connection, kept in command so the
                    // catch can log its text.
                    command = GetNpgsqlCommand(sql_copy, null);
                    using (command)
                    {
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                return_value.Codes[reader.GetString(0)] = "";
                            }
                        }
                    }
                
            }

            // only when there is only one patient
            if (b.Codes.Count == 1 &&  return_value.CalculateSize() >= Settings.global.MAXMESSAGESIZERGRPC)
            {
                
                // Diagnostic pass for one oversized patient. Each emitted table's bytes are loaded
                // into its {table}_memory table, measured and logged; return_value is not changed
                // here.
                command = GetNpgsqlCommand("", null);
                using (var command_search_table = command)
                {
                    // Iterating the table list keeps the synchronization order; tables with no
                    // Data entry are skipped.
                    foreach (string table in tables.Where(t => return_value.Data.ContainsKey(t)))
                    {
                        string sTemporary;
                        string sCopy;
                        // Runs the DDL that get_DDL_PostgresTemporary returns; the COPY below
                        // needs {table}_memory with the DDL columns.
                        sTemporary =  DB.get_DDL_PostgresTemporary(table);
                        command_search_table.CommandText = sTemporary;
                        await command_search_table.ExecuteNonQueryAsync();

                        // The column list must match the emitting COPY, since binary COPY data
                        // carries no column names.
                        sCopy = "COPY " + table + "_memory(" + DB.get_DDL_Columns(table) + ") from  STDin BINARY";
                        command_search_table.CommandText = sCopy;

                        using (var writer = await connection.BeginRawBinaryCopyAsync(sCopy))
                        {
                            writer.Write(return_value.Data[table].ToByteArray());
                        }
                        // pg_total_relation_size gives the table's size in bytes including indexes
                        // and TOAST data. The size is logged with the row count and the patient
                        // code.
                        command_search_table.CommandText = "SELECT pg_total_relation_size('"+ table +"_memory')";
                        Object oSize = command_search_table.ExecuteScalar();
                        if(oSize != null)
                        {
                            
                                // Both scalars run synchronously on the shared connection; a null
                                // count is logged as 0 records.
                                Int64 size = Convert.ToInt64(oSize);
                                command_search_table.CommandText = "SELECT count(*) FROM " + table+"_memory";
                                oSize =  command_search_table.ExecuteScalar();
                                int records = 0;
                                if(oSize != null)        
                                    records = Convert.ToInt32(oSize);
                                LogError(string.Format ("patient code: '{0}', {1}: {2} records, size: {3} bytes", b.Codes.Keys.First(), table, records, size));

                        } else
                        {
                            LogDebug(command_search_table.CommandText+" no result.");
                        }
                        // Truncated so a later load into the same {table}_memory on this
                        // connection starts empty.
                        command_search_table.CommandText = "TRUNCATE TABLE " + table + "_memory";
                        await command_search_table.ExecuteNonQueryAsync();

                    }
                }
            }

            // Unless NotCheckMaxSizeExceed is true, a reply at or above MAXMESSAGESIZERGRPC is not
            // sent. The transaction is rolled back, and Data and Codes are emptied, leaving only
            // Error = MaxSizeExceed. Example: with a limit of 4194304, a reply of exactly 4194304
            // bytes already triggers it.
            if (!(b.Parameters.ContainsKey("NotCheckMaxSizeExceed") && b.Parameters["NotCheckMaxSizeExceed"].ToLower()=="true") && return_value.CalculateSize() >= Settings.global.MAXMESSAGESIZERGRPC)
                {
                    LogError(
                        string.Format("Emit_Patients, n°{0} patients emitted in ", b.Codes.Keys.Count)
                        + (flag_all_data ? "CopyTo direct" : "Union with select filtered on time_last")
                        + string.Format(" mode sizing: {0} >=  {1}", return_value.CalculateSize(), Settings.global.MAXMESSAGESIZERGRPC) 
                    );
                    if (transaction != null && transaction.Connection.State == System.Data.ConnectionState.Open)
                        await transaction.RollbackAsync();
                    // Attachment addresses in Codes are cleared too, so the caller receives
                    // nothing but the error.
                    return_value.Data.Clear();
                    return_value.Codes.Clear();
                    return_value.Parameters["Error"] = "MaxSizeExceed";
                }
                else {
                    // Committed only on the normal path; with a caller's transaction nothing is
                    // committed here.
                    if (transaction != null)
                        await transaction.CommitAsync();
                }

                // Logged for both normal and oversized replies; the sizes are the serialized sizes
                // of the request and reply Boxes.
                LogInformation(
                    string.Format("Emit_Patients, n°{0} patients emitted in ", b.Codes.Keys.Count)
                    + (flag_all_data ? "CopyTo direct" : "Union with select filtered on time_last")
                    + string.Format(" mode,  execution time: {0} sizing in: {1} sizing out: {2}", (DateTime.Now - start), b.CalculateSize(), return_value.CalculateSize())
                );
            }
            catch(Exception e) {
                // On any error the local transaction is rolled back if its connection is still
                // open. The last SQL text and command text are logged, and the exception is
                // rethrown.
                if (transaction != null && transaction.Connection.State == System.Data.ConnectionState.Open)
                    await transaction.RollbackAsync();

                LogMultiLineError("Emit_patients", e.Message, "sql_copy:" + sql_copy + " Command: "+command?.CommandText , e.StackTrace.ToString()+e.Data?.ToString());
throw e;
            }
            // An oversized reply still returns normally, carrying only the Error parameter.
            return return_value;
        }

        /// <summary>
        /// Debug aid that acts only for cart_immagini. For each {table}_memory row of one codice,
        /// it logs the count of that codice's rows, numbered by countDebugCheckTable.
        /// </summary>
        private void DebugCheckTable(string table, string codice, string sMsg)
        {
            if (table == "cart_immagini")
            {
                // The subquery adds the row count as one extra column after the DDL columns.
                using (var dr = new NpgsqlCommand($"select {MillewinDB.GetIstance().get_DDL_Columns(table)}, (select count(*) from {table}_memory where codice ='{EscapeSqlLiteral(codice)}') from {table}_memory where codice ='{EscapeSqlLiteral(codice)}';", connection).ExecuteReader())
                {
                    if (dr.Rows == 0)
                        LogDebug($"{countDebugCheckTable++} {sMsg} Count(*): 0");
                    while (dr.Read())
                    {
                        // The count sits at the index equal to the number of DDL columns; with
                        // five columns it is dr[5].
                        LogDebug($"{countDebugCheckTable++} {sMsg} Count(*): {dr[MillewinDB.GetIstance().get_DDL_Columns(table).Split(',').Length]}");
                    }
                }
            }
        }
        /// <summary>
        /// Returns the key values of every row in b.Data[tableName] by loading the bytes into
        /// {tableName}_memory and selecting the get_Table_Keys columns in that order.
        /// </summary>
        async private Task<List<string[]>> get_table_primaryKeys(Box b, string tableName)
        {
            List<string[]> ret = new List<string[]>();

            NpgsqlCommand command = new NpgsqlCommand("", connection);
            MillewinDB DB = MillewinDB.GetIstance();

            // Runs the temporary-table DDL before the COPY, which needs {tableName}_memory to
            // exist.
            string sTemporary = DB.get_DDL_PostgresTemporary(tableName);
            command.CommandText = sTemporary;
            await command.ExecuteNonQueryAsync();

            // The column list must be the one the bytes were emitted with, since binary COPY data
            // carries no column names.
            string sCopy = "COPY " + tableName + "_memory(" + DB.get_DDL_Columns(tableName) + ") from  STDin BINARY";
            command.CommandText = sCopy;

            using (var writer = await connection.BeginRawBinaryCopyAsync(sCopy))
                {
                    writer.Write(b.Data[tableName].ToByteArray());
                }
            string[] keys=DB.get_Table_Keys(tableName);
            string sPostgresCommand_CopyTo= "select " +string.Join(",", keys) + " from "+ tableName+"_memory;";
            command.CommandText = sPostgresCommand_CopyTo;

            using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // One array per row, sized to the key column count, so ret[i][j] is key j of
                    // row i. A NULL value becomes an empty string, because DBNull.ToString returns
                    // an empty string.
                    ret.Add(new string[reader.FieldCount]);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        ret[ret.Count - 1][i] = reader[i].ToString();
                    }
                }
                reader.Close();
            }
            // Emptied after reading so the next load on this connection starts with no rows.
            command.CommandText = "TRUNCATE TABLE " + tableName + "_memory;";
            await command.ExecuteNonQueryAsync();

            return ret;
        }
    }

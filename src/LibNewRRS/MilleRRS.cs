/*
 * Implements the RRS operations for one PostgreSQL database over a single NpgsqlConnection, which
 * the constructor opens and every method shares. Rows move between databases as PostgreSQL binary
 * COPY bytes in Box.Data. emit_table and emit_patients produce those bytes, and merge_table,
 * behind received_table and check_table, loads them into a {table}_memory table and merges them
 * into the real table. get_rowid_of_records_changed finds the keys to send, check_received_tokens
 * compares gettoni tokens, and delete_patients removes patients. Table names, column lists and
 * keys come from MillewinDB.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Npgsql;
using NewRRS;

public partial class MilleRRS : RRS
{
    /// <summary>
    /// Used by every command and COPY in this class, so all calls on one instance share its
    /// session, its temporary tables and its open transaction.
    /// </summary>
    public NpgsqlConnection connection;
    /// <summary>
    /// Numbers the lines DebugCheckTable logs; it only grows.
    /// </summary>
    private int countDebugCheckTable = 0;

    /// <summary>
    /// Opens the connection synchronously, so a bad connection string or an unreachable server
    /// fails in the constructor.
    /// </summary>
    public MilleRRS(string connectionString, ILogger logger)
    {
        _logger = logger;
        connection = new NpgsqlConnection(connectionString);
        connection.Open();
    }

    public override string whoami()
    {
        return "MilleRRS";
    }

    /// <summary>
    /// Binds a command to the shared connection; transaction may be null.
    /// </summary>
    public NpgsqlCommand GetNpgsqlCommand(string query = "", NpgsqlTransaction transaction = null)
    {
        return new NpgsqlCommand(query, connection, transaction);
    }

    /// <summary>
    /// Builds the body of an SQL IN list with each value escaped and quoted. Example: a and b'c
    /// give 'a','b''c'.
    /// </summary>
    private static string SqlList(IEnumerable<string> values)
    {
        return string.Join(",", values.Select(value => "'" + EscapeSqlLiteral(value) + "'"));
    }

    // A column name of the request as a quoted SQL identifier.
    private static string SqlIdentifier(string name)
    {
        // Example: col becomes "col" and a"b becomes "a""b". Being quoted, the name is matched
        // case-sensitively by PostgreSQL.
        return "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    public override async Task<Box> now_ts(Box b)
    {
        Box return_value = new Box();
        NpgsqlCommand command = null;

        try
        {
            // Returns the database's now_ts() as text with milliseconds, plus the Major and Minor
            // parts of this assembly's version.
            using (var c = command = GetNpgsqlCommand("SELECT now_ts();"))
            {
                DateTime now = (DateTime)await command.ExecuteScalarAsync();
                return_value.Parameters["now_ts"] = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            Version version = typeof(MilleRRS).Assembly.GetName().Version;
            return_value.Parameters["Major"] = version.Major.ToString();
            return_value.Parameters["Minor"] = version.Minor.ToString();
        }
        catch (System.Exception e)
        {
            LogMultiLineError("now_ts", e.Message, command?.CommandText, e.StackTrace.ToString());
            throw e;
        }
        return return_value;
    }

    // The users row as the Parameters that set_user_data reads.
    public override async Task<Box> get_user_data(Box b)
    {
        Box return_value = new Box();
        NpgsqlCommand command = null;
        string[] user_columns = { "data_upd", "codice_regionale", "ut_usl", "distretto_usl", "ut_cf", "indirizzo", "citta", "time_last", "datapass", "nomepass",
                                  "datalog", "tipo_utente", "nomeuser", "cognomeuser", "parola", "time_accesso", "mw_attivazione", "abilitazione" };
        string[] user_times = { "time_last", "datapass", "datalog", "time_accesso" };

        try
        {
            // Every column is coalesced so no value is NULL. The four time columns become text in
            // YYYY-MM-DD HH24:MI:SS.MS form, with a fixed early date for missing values. data_upd
            // gets the same fixed default, and the rest default to empty text.
            string query = "SELECT " + string.Join(", ", user_columns.Select(col =>
                                user_times.Contains(col) ? $"to_char(COALESCE({col}, '1800-01-01'), 'YYYY-MM-DD HH24:MI:SS.MS')" :
                                col == "data_upd" ? "COALESCE(data_upd, '1800-01-01')" : $"COALESCE({col}, '')")) +
                           " FROM users WHERE userid = @pa_medi";
            using (var c = command = GetNpgsqlCommand(query))
            {
                // The userid is bound as a parameter, not written into the SQL text.
                command.Parameters.AddWithValue("@pa_medi", b.Parameters["pa_medi"]);
                using (var reader = await command.ExecuteReaderAsync())
                {
                    // Only the first row is read, and each column's text is stored under its own
                    // column name.
                    if (await reader.ReadAsync())
                    {
                        return_value.Parameters["pa_medi"] = b.Parameters["pa_medi"];
                        for (int i = 0; i < user_columns.Length; i++)
                            return_value.Parameters[user_columns[i]] = reader.GetString(i);
                    }
                    else
                    {
                        // A missing user is reported through the Error parameter and the log, not
                        // by an exception.
                        LogError("Userid: " + b.Parameters["pa_medi"] + " is not present on users's table.");
                        return_value.Parameters["Error"] = "Userid: " + b.Parameters["pa_medi"] + " is not present on users's table.";
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            LogMultiLineError("get_user_data", e.Message, command?.CommandText, e.StackTrace.ToString());
            throw e;
        }
        return return_value;
    }

    // Codes = keys of the doctor's rows of the table changed after time_rilascio; for pazienti the codes of the
    // doctor's patients with a change in any synchronized patient table.
    public override async Task<Box> get_rowid_of_records_changed(Box b)
    {
        Box return_value = new Box();
        NpgsqlCommand command = null;
        MillewinDB DB = MillewinDB.GetIstance();
        string table = b.Parameters["table"];
        string since = "CAST(@time_rilascio AS timestamp)";
        string patients = "SELECT codice FROM nos_002 WHERE pa_medi = @pa_medi";
        string query;

        // For pazienti, a patient of pa_medi counts as changed when any synchronized table has a
        // row for it newer than time_rilascio. famiglie is reached through nos_002.cod_fam, and
        // app_queue only with SyncPrescriptionsEnabled, matched on the upper-case hex of the UTF-8
        // code. Every other table is matched on codice.
        if (table == "pazienti")
        {
            bool prescriptions = b.Parameters.ContainsKey("SyncPrescriptionsEnabled") && b.Parameters["SyncPrescriptionsEnabled"].ToLower() == "yes";
            List<string> changes = new List<string>();
            foreach (string t in DB.get_List_Sincro_Tables())
            {
                if (t == "famiglie")
                    changes.Add($"SELECT n.codice FROM nos_002 n JOIN famiglie f ON f.cod_fam = n.cod_fam WHERE f.time_last > {since}");
                else if (t != "app_queue")
                    changes.Add($"SELECT codice FROM {t} WHERE time_last > {since}");
                else if (prescriptions)
                    changes.Add($"SELECT n.codice FROM nos_002 n JOIN app_queue a ON a.patient_id = upper(encode(convert_to(n.codice, 'UTF8'), 'hex')) WHERE a.time_last > {since}");
            }
            // Example: with tables pazienti and nos_002 the filter is codice IN (SELECT codice
            // FROM pazienti WHERE ... UNION SELECT codice FROM nos_002 WHERE ...).
            query = $"{patients} AND codice IN ({string.Join(" UNION ", changes)})";
        }
        else
        {
            // Other tables are filtered by owner: userid for most; info_id or a patient of the
            // doctor for gettoni; userid or such a patient for delstory. gettoni compares
            // time_rilascio instead of time_last, and only the first key column is returned.
            string owner = "userid = @pa_medi";
            if (table == "gettoni")
                owner = $"(info_id = @pa_medi OR info_id IN ({patients}))";
            else if (table == "delstory")
                owner = $"(userid = @pa_medi OR codice IN ({patients}))";
            query = $"SELECT {DB.get_Table_Keys(table)[0]} FROM {table} WHERE {owner} AND {(table == "gettoni" ? "time_rilascio" : "time_last")} > {since}";
        }

        try
        {
            using (var c = command = GetNpgsqlCommand(query))
            {
                command.Parameters.AddWithValue("@pa_medi", b.Parameters["pa_medi"]);
                // time_rilascio arrives as text and is cast to timestamp inside the SQL.
                command.Parameters.AddWithValue("@time_rilascio", b.Parameters["time_rilascio"]);
                using (var reader = await command.ExecuteReaderAsync())
                {
                    // Keys are read as text and stored with empty values; repeated keys collapse
                    // into one Codes entry.
                    while (await reader.ReadAsync())
                        return_value.Codes[reader.GetString(0)] = "";
                }
            }
        }
        catch (System.Exception e)
        {
            LogMultiLineError("get_rowid_of_records_changed", e.Message, command?.CommandText, e.StackTrace.ToString());
            throw e;
        }
        return return_value;
    }

    // Data[table] = binary copy of the rows whose key is in Codes; with CSV the requested columns of each row joined by tabs.
    public override async Task<Box> emit_table(Box b)
    {
        Box return_value = new Box();
        NpgsqlCommand command = null;
        MillewinDB DB = MillewinDB.GetIstance();
        string table = b.Parameters["table"];
        // Only the first key column selects rows, compared with the Codes keys as quoted text.
        string key = DB.get_Table_Keys(table)[0];
        string query = "";
        DateTime start = DateTime.Now;

        try
        {
            return_value.Parameters["table"] = table;
            // CSV mode: columns and orderby are comma lists from the request, trimmed and quoted
            // as identifiers. Each requested column is cast to text, with NULL turned into empty
            // text.
            if (b.Parameters.ContainsKey("CSV") && b.Parameters["CSV"] == "true")
            {
                string[] columns = b.Parameters["columns"].Split(',').Select(col => col.Trim()).ToArray();
                string orderby = string.Join(", ", b.Parameters["orderby"].Split(',').Select(col => SqlIdentifier(col.Trim())));
                query = $"SELECT {key}, {string.Join(", ", columns.Select(col => $"COALESCE({SqlIdentifier(col)}::text, '')"))} FROM {table} WHERE {key} IN ({SqlList(b.Codes.Keys)}) ORDER BY {orderby}";
                using (var c = command = GetNpgsqlCommand(query))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    // Codes[key] holds the requested columns joined by tabs. Example: columns a, b
                    // with values x and NULL give x, a tab and an empty field.
                    while (await reader.ReadAsync())
                        return_value.Codes[reader.GetString(0)] = string.Join("\t", Enumerable.Range(1, columns.Length).Select(i => reader.GetString(i)));
                }
            }
            else
            {
                // Binary mode copies all DDL columns in DDL order, the layout merge_table expects
                // for its COPY FROM.
                query = $"COPY (SELECT {DB.get_DDL_Columns(table)} FROM {table} WHERE {key} IN ({SqlList(b.Codes.Keys)})) TO STDOUT BINARY";
                using (var pgStream = await connection.BeginRawBinaryCopyAsync(query))
                {
                    return_value.Data[table] = ByteString.FromStream(pgStream);
                }
            }
            LogInformation($"emit_table {table} execution time: {DateTime.Now - start} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");
        }
        catch (System.Exception e)
        {
            LogMultiLineError("emit_table", e.Message, query, e.StackTrace.ToString());
            throw e;
        }
        return return_value;
    }

    public override Task<Box> received_table(Box b)
    {
        return merge_table(b, false);
    }

    public override Task<Box> check_table(Box b)
    {
        return merge_table(b, true);
    }

    // Loads what emit_table returned into {table}_memory with time_last = now, then updates the rows whose data_upd
    // is newer and inserts the missing ones; delstory also deletes the rows it names. With check it only counts them.
    private async Task<Box> merge_table(Box b, bool check)
    {
        Box return_value = new Box();
        NpgsqlCommand command = null;
        MillewinDB DB = MillewinDB.GetIstance();
        string table = b.Parameters["table"];
        string columns = DB.get_DDL_Columns(table);
        string[] list_columns = columns.Split(',');
        string[] keys = DB.get_Table_Keys(table);
        string join = string.Join(" AND ", keys.Select(key => $"m.{key} = c.{key}"));
        // The memory rows with no real row of the same keys: the LEFT JOIN leaves the first key of
        // c null for them.
        string missing = $"FROM {table}_memory m LEFT JOIN {table} c ON {join} WHERE c.{keys[0]} IS NULL";
        int updated = 0, inserted = 0, deleted = 0;
        DateTime start = DateTime.Now;

        using (NpgsqlTransaction transaction = connection.BeginTransaction())
        {
            try
            {
                // Creates {table}_memory and fills it from the binary bytes inside this
                // transaction.
                using (var c = command = GetNpgsqlCommand(DB.get_DDL_PostgresTemporary(table), transaction))
                {
                    await command.ExecuteNonQueryAsync();
                    command.CommandText = $"COPY {table}_memory({columns}) FROM STDIN BINARY";
                    using (var writer = await connection.BeginRawBinaryCopyAsync(command.CommandText))
                    {
                        writer.Write(b.Data[table].ToByteArray());
                    }
                    // Loaded rows take this database's now_ts() as time_last, replacing the
                    // sender's value.
                    if (list_columns.Contains("time_last"))
                    {
                        command.CommandText = $"UPDATE {table}_memory SET time_last = now_ts()";
                        await command.ExecuteNonQueryAsync();
                    }

                    // An existing row is overwritten only when the incoming data_upd is later; a
                    // table without data_upd never updates existing rows. In check mode the same
                    // rows are only counted.
                    if (list_columns.Contains("data_upd"))
                    {
                        if (check)
                        {
                            command.CommandText = $"SELECT COUNT(*) FROM {table}_memory m JOIN {table} c ON {join} WHERE m.data_upd > c.data_upd";
                            updated = Convert.ToInt32(await command.ExecuteScalarAsync());
                        }
                        else
                        {
                            // Every DDL column, keys included, is copied from the memory row into
                            // the matched row.
                            command.CommandText = $"UPDATE {table} AS c SET {string.Join(",", list_columns.Select(col => $"{col} = m.{col}"))} FROM {table}_memory AS m WHERE {join} AND m.data_upd > c.data_upd";
                            updated = await command.ExecuteNonQueryAsync();
                        }
                    }

                    if (check)
                    {
                        command.CommandText = $"SELECT COUNT(*) {missing}";
                        inserted = Convert.ToInt32(await command.ExecuteScalarAsync());
                    }
                    else
                    {
                        // Inserts every missing row whatever its data_upd.
                        command.CommandText = $"INSERT INTO {table} ({columns}) SELECT {string.Join(",", list_columns.Select(col => "m." + col))} {missing}";
                        inserted = await command.ExecuteNonQueryAsync();
                    }

                    // On receive, each delstory entry deletes matching rows from every other
                    // synchronized table: rows whose first key equals codice and, for tables with
                    // two or more keys, whose second key equals riga_id. Example: an entry with
                    // tabella pazienti and codice X removes the pazienti row keyed X.
                    if (table == "delstory" && !check)
                    {
                        foreach (string t in DB.get_List_Sincro_Tables().Where(t => t != "delstory"))
                        {
                            string[] del_keys = DB.get_Table_Keys(t);
                            command.CommandText = $"DELETE FROM {t} x USING delstory_memory d WHERE d.tabella = '{t}' AND x.{del_keys[0]} = d.codice" +
                                                  (del_keys.Length >= 2 ? $" AND x.{del_keys[1]} = d.riga_id" : "");
                            deleted += await command.ExecuteNonQueryAsync();
                        }
                    }

                    // Emptied before the commit so a later call on this connection loads into an
                    // empty table.
                    command.CommandText = $"TRUNCATE TABLE {table}_memory";
                    await command.ExecuteNonQueryAsync();
                }
                await transaction.CommitAsync();
            }
            catch (System.Exception e)
            {
                // Leaving the using block without a commit disposes the transaction, which rolls
                // back every step including the loads; the exception is then rethrown.
                LogMultiLineError(check ? "check_table" : "received_table", e.Message, command?.CommandText, e.StackTrace.ToString());
                throw e;
            }
        }

        // deleted stays 0 in check mode, since the delstory step runs only on receive.
        return_value.Parameters["updated"] = updated.ToString();
        return_value.Parameters["inserted"] = inserted.ToString();
        return_value.Parameters["deleted"] = deleted.ToString();
        LogInformation($"{(check ? "check_table" : "received_table")} {table}: {updated} records {(check ? "to update" : "updated")}, {inserted} {(check ? "to insert" : "inserted")}, {deleted} deleted, execution time: {DateTime.Now - start}");
        return return_value;
    }

    // Matches the sender's emitted tokens with the tokens that this database received.
    public override async Task<Box> check_received_tokens(Box b)
    {
        Box return_value = new Box();
        NpgsqlCommand command = null;
        // tipo 2 asks for the latest matched time per info_id; any other value asks for the single
        // latest matched token.
        string tipo = b.Parameters["tipo"];
        // A token matches when gettoni holds a row with the same gettone_id and origine R.
        string matched = "FROM gettoni_memory m JOIN gettoni g ON g.gettone_id = m.gettone_id AND g.origine = 'R'";

        using (NpgsqlTransaction transaction = connection.BeginTransaction())
        {
            try
            {
                using (var c = command = GetNpgsqlCommand(MillewinDB.GetIstance().get_DDL_PostgresTemporary("gettoni"), transaction))
                {
                    await command.ExecuteNonQueryAsync();
                    // The sender's bytes must hold exactly gettone_id and time_rilascio, in that
                    // order.
                    command.CommandText = "COPY gettoni_memory(gettone_id, time_rilascio) FROM STDIN BINARY";
                    using (var writer = await connection.BeginRawBinaryCopyAsync(command.CommandText))
                    {
                        writer.Write(b.Data["gettoni"].ToByteArray());
                    }

                    if (tipo == "2")
                    {
                        command.CommandText = $"SELECT g.info_id, MAX(m.time_rilascio) {matched} GROUP BY g.info_id";
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                                return_value.Codes[reader.GetString(0)] = reader.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        // Stays Never synchro when no token matches.
                        return_value.Parameters["gettone_id"] = "Never synchro";
                        command.CommandText = $"SELECT m.gettone_id, m.time_rilascio {matched} ORDER BY m.time_rilascio DESC LIMIT 1";
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                return_value.Parameters["gettone_id"] = reader.GetString(0);
                                return_value.Parameters["time_rilascio"] = reader.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                            }
                        }
                    }

                    // Collects the tokens that were sent but have no matching received row,
                    // returned as a quoted comma list ready for an SQL IN.
                    List<string> removed_tokens = new List<string>();
                    command.CommandText = "SELECT m.gettone_id FROM gettoni_memory m WHERE NOT EXISTS (SELECT 1 FROM gettoni g WHERE g.gettone_id = m.gettone_id AND g.origine = 'R')";
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                            removed_tokens.Add(reader.GetString(0));
                    }
                    return_value.Parameters["removed_tokens"] = SqlList(removed_tokens);
                }
                await transaction.CommitAsync();
            }
            catch (System.Exception e)
            {
                LogMultiLineError("check_received_tokens", e.Message, command?.CommandText, e.StackTrace.ToString());
                throw e;
            }
        }
        return return_value;
    }

    // Removes the patients in Codes with their rows of the synchronized tables, app_queue and gettoni.
    public override async Task<Box> delete_patients(Box b)
    {
        Box return_value = new Box();
        NpgsqlCommand command = null;
        NpgsqlTransaction transaction = null;

        // With no codes, returns before any IN list is built or a transaction is opened.
        if (b.Codes.Count == 0)
            return return_value;
        // As in emit_patients, BeginTransaction means the caller owns the transaction, and nothing
        // is committed or rolled back here.
        if (!b.Parameters.ContainsKey("BeginTransaction"))
            transaction = connection.BeginTransaction();
        try
        {
            string codes = SqlList(b.Codes.Keys);
            List<string> queries = new List<string>();
            foreach (string t in MillewinDB.GetIstance().get_List_Sincro_Tables())
            {
                // app_queue holds the StringToHex form of the code in patient_id. famiglie is left
                // alone because it is reached through nos_002.cod_fam, not through a patient code.
                if (t == "app_queue")
                    queries.Add($"DELETE FROM app_queue WHERE patient_id IN ({SqlList(b.Codes.Keys.Select(code => code.StringToHex()))})");
                else if (t != "famiglie")
                    queries.Add($"DELETE FROM {t} WHERE codice IN ({codes})");
            }
            // gettoni rows of these patients are matched on info_id.
            queries.Add($"DELETE FROM gettoni WHERE info_id IN ({codes})");

            // All deletes run as one multi-statement command, and RecordsDeleted is the
            // affected-row count ExecuteNonQuery reports for the whole batch.
            using (var c = command = GetNpgsqlCommand(string.Join(";\n", queries), transaction))
            {
                return_value.Parameters["RecordsDeleted"] = (await command.ExecuteNonQueryAsync()).ToString();
            }
            if (transaction != null)
                await transaction.CommitAsync();
            LogInformation($"delete_patients: n°{b.Codes.Count} patients removed.");
        }
        catch (System.Exception e)
        {
            if (transaction != null)
                await transaction.RollbackAsync();
            LogMultiLineError("delete_patients", e.Message, command?.CommandText, e.StackTrace.ToString());
            throw e;
        }
        finally
        {
            // Disposes only a transaction opened here; when the caller owns it, transaction is
            // null.
            transaction?.Dispose();
        }
        return return_value;
    }
}

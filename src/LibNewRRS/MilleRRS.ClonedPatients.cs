/*
 * Finds pairs of duplicate patient rows in PostgreSQL through Npgsql, merges them, and forwards
 * partner log messages to the logger. check_patients and get_code_cloned_patients run the same
 * pair query and differ only in which request parameter supplies pa_medi. Both return a Box whose
 * Codes map each higher patient code to the lower code it duplicates, which is the clone-to-master
 * shape fix_cloned_patients reads. For each pair, fix_cloned_patients looks up which pa_medi owns
 * the master. It then either copies the clone's data onto the master through emit_patients and
 * received_patients and hides the clone, or renames the clone onto the master code. Each query
 * method times itself and, on failure, logs the last command text before rethrowing.
 */
using CSharpVitamins;
using Npgsql;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NewRRS;

public partial class MilleRRS: RRS
{
    /// <summary>
    /// Reads pa_medi from the "userid" parameter. When a filter is requested, the keys of b.Codes
    /// narrow only the outer query, not the NOT IN subquery.
    /// </summary>
    public override async Task<Box> check_patients(Box b)
    {
        Box return_value = new Box();

        DateTime start = DateTime.Now;

        // Declared outside the try so the catch can log the text of the command last assigned; it
        // is still null if the failure happens before GetNpgsqlCommand, hence the ?. at the log
        // call.
        NpgsqlCommand command = null;

        try
        {
            string pa_medi = b.Parameters["userid"];

            string filter_query = "";
            // Only the presence of "filtered_selection" is tested, not its value. With codes A and
            // B this builds "AND (r.codice = @filter_code0 OR r.codice = @filter_code1 OR l.codice
            // = @filter_code0 OR l.codice = @filter_code1)", so a pair is kept when either side is
            // a listed code.
            if (b.Parameters.ContainsKey("filtered_selection") && b.Codes.Count > 0)
                filter_query = "AND (" +
                               string.Join(" OR ", b.Codes.Select((key, index) => "r.codice = @filter_code" + index)) + " OR " +
                               string.Join(" OR ", b.Codes.Select((key, index) => "l.codice = @filter_code" + index)) +
                                    ")";

            // Pairs two pazienti rows l and r, both linked through nos_002 to @pa_medi, with l
            // holding the lower code. They match either when one codice_fiscale is blank and
            // pa_convenzione, cognome, nome, nascita and comune_di_nascita agree, or when
            // pa_convenzione agrees and the trimmed codice_fiscale values are equal and l's fits
            // the pattern. COALESCE makes two null pa_drevoca values compare equal, while a null
            // against a date does not. The NOT IN drops pairs whose lower code is itself the
            // higher side of another pair, so for a chain A<B<C only (A,B) and (A,C) survive.
            string query = @"SELECT   l.codice,
                               r.codice,
                               l.codice_fiscale,
                               r.codice_fiscale
                        FROM   pazienti l,
                               pazienti r,
                               nos_002 n,
                               nos_002 m
                        WHERE  n.pa_medi = @pa_medi
                               AND m.pa_medi = @pa_medi
                               AND l.codice < r.codice
                               AND(((COALESCE(l.codice_fiscale, '') = ''   OR COALESCE(r.codice_fiscale, '') = '')
                               AND l.pa_convenzione = r.pa_convenzione
                               AND l.cognome = r.cognome
                               AND l.nome = r.nome
                               AND l.nascita = r.nascita
                               AND l.comune_di_nascita = r.comune_di_nascita )
                               OR(l.pa_convenzione = r.pa_convenzione
                                           AND Trim(l.codice_fiscale) ~ '^([A-Z]{6}[0-9LMNPQRSTUV]{2}[ABCDEHLMPRST]{1}[0-9LMNPQRSTUV]{2}[A-Z]{1}[0-9LMNPQRSTUV]{3}[A-Z]{1})$|([0-9]{11})$'
                                           AND Trim(l.codice_fiscale) = Trim(r.codice_fiscale) ) )
                               AND l.codice != r.codice
                               AND l.codice = n.codice
                               AND r.codice = m.codice
                               " + filter_query + @"
                               AND(COALESCE(n.pa_drevoca, '1800-01-01') = COALESCE(m.pa_drevoca, '1800-01-01') )
                               AND l.codice NOT IN(SELECT r.codice
                                                    FROM   pazienti l,
                                                           pazienti r,
                                                           nos_002 n,
                                                           nos_002 m
                                                    WHERE  n.pa_medi = @pa_medi
                                                           AND m.pa_medi = @pa_medi
                                                           AND l.codice < r.codice
                                                           AND(((COALESCE(l.codice_fiscale, '') = '' OR COALESCE(r.codice_fiscale, '') = '')
                                                           AND l.pa_convenzione =   r.pa_convenzione
                                                           AND l.cognome = r.cognome
                                                           AND l.nome = r.nome
                                                           AND l.nascita = r.nascita
                                                           AND l.comune_di_nascita = r.comune_di_nascita)
                                                           OR(l.pa_convenzione = r.pa_convenzione
                                                                  AND Trim(l.codice_fiscale) ~ '^([A-Z]{6}[0-9LMNPQRSTUV]{2}[ABCDEHLMPRST]{1}[0-9LMNPQRSTUV]{2}[A-Z]{1}[0-9LMNPQRSTUV]{3}[A-Z]{1})$|([0-9]{11})$'
                                                                  AND Trim(l.codice_fiscale) = Trim(r.codice_fiscale) ) )
                                                           AND l.codice != r.codice
                                                           AND l.codice = n.codice
                                                           AND r.codice = m.codice
                                                           AND(COALESCE(n.pa_drevoca, '1800-01-01') = COALESCE(m.pa_drevoca, '1800-01-01'))
                                                   )
                        ORDER BY 1";

            // The using disposes the command, but the outer variable keeps the reference so the
            // catch can still read its CommandText.
            using (command = GetNpgsqlCommand(query))
            {
                // A missing userid value binds as an empty string rather than SQL null.
                command.Parameters.AddWithValue("pa_medi", pa_medi ?? "");
                if (filter_query != "")
                {
                    // Placeholders were numbered in the enumeration order of b.Codes at the filter
                    // build, so this loop must walk the same collection in the same order for
                    // @filter_codeN to receive the Nth key.
                    int filter_index = 0;
                    foreach (var key in b.Codes)
                        command.Parameters.AddWithValue("filter_code" + filter_index++, key.Key);
                }
            
                using (NpgsqlDataReader reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Row (A, C) yields Codes["C"] = "A". The equality joins on l.codice and
                        // r.codice keep both columns non-null, so GetString does not meet a null.
                        // If one higher code pairs with several lower codes, rows reach the
                        // indexer in ascending order of the lower code.
                        return_value.Codes[reader.GetString(1)] = reader.GetString(0); //Key = cliclone  Value = cliobsolete
                    }

                    await reader.CloseAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // Logs the message, the SQL text if a command exists, and the stack trace, then
            // rethrows so the caller still sees the failure.
            LogMultiLineError(nameof(check_patients), ex.Message, command?.CommandText, ex.StackTrace.ToString());

            throw ex;
        }
        // Elapsed time is the wall-clock difference from start. Both request and response sizes
        // are measured after the query completes.
        LogInformation($"check_patients execution time: {DateTime.Now - start} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");
        return return_value;
    }

    /// <summary>
    /// Same pair search as check_patients, except that pa_medi comes from the "pa_medi" parameter
    /// instead of "userid".
    /// </summary>
    public override async Task<Box> get_code_cloned_patients(Box b)
    {
        Box return_value = new Box();

        string filter_query = "";

        DateTime start = DateTime.Now;

        NpgsqlCommand command = null;

        try
        {
            string pa_medi = b.Parameters["pa_medi"];

            // Same filter rule as check_patients: the key must be present and Codes non-empty, and
            // each code is tested against both sides of the pair.
            if (b.Parameters.ContainsKey("filtered_selection") && b.Codes.Count > 0)
                filter_query = "AND (" +
                    string.Join(" OR ", b.Codes.Select((code, index) => "r.codice = @filter_code" + index)) + " OR " +
                    string.Join(" OR ", b.Codes.Select((code, index) => "l.codice = @filter_code" + index)) +
                    ")";

            // Text identical to the query in check_patients, so any change to the matching rules
            // has to be made in both places to keep their results consistent.
            string query = @"SELECT   l.codice,
                               r.codice,
                               l.codice_fiscale,
                               r.codice_fiscale
                        FROM   pazienti l,
                               pazienti r,
                               nos_002 n,
                               nos_002 m
                        WHERE  n.pa_medi = @pa_medi
                               AND m.pa_medi = @pa_medi
                               AND l.codice < r.codice
                               AND(((COALESCE(l.codice_fiscale, '') = ''   OR COALESCE(r.codice_fiscale, '') = '')
                               AND l.pa_convenzione = r.pa_convenzione
                               AND l.cognome = r.cognome
                               AND l.nome = r.nome
                               AND l.nascita = r.nascita
                               AND l.comune_di_nascita = r.comune_di_nascita )
                               OR(l.pa_convenzione = r.pa_convenzione
                                           AND Trim(l.codice_fiscale) ~ '^([A-Z]{6}[0-9LMNPQRSTUV]{2}[ABCDEHLMPRST]{1}[0-9LMNPQRSTUV]{2}[A-Z]{1}[0-9LMNPQRSTUV]{3}[A-Z]{1})$|([0-9]{11})$'
                                           AND Trim(l.codice_fiscale) = Trim(r.codice_fiscale) ) )
                               AND l.codice != r.codice
                               AND l.codice = n.codice
                               AND r.codice = m.codice
                               " + filter_query + @"
                               AND(COALESCE(n.pa_drevoca, '1800-01-01') = COALESCE(m.pa_drevoca, '1800-01-01') )
                               AND l.codice NOT IN(SELECT r.codice
                                                    FROM   pazienti l,
                                                           pazienti r,
                                                           nos_002 n,
                                                           nos_002 m
                                                    WHERE  n.pa_medi = @pa_medi
                                                           AND m.pa_medi = @pa_medi
                                                           AND l.codice < r.codice
                                                           AND(((COALESCE(l.codice_fiscale, '') = '' OR COALESCE(r.codice_fiscale, '') = '')
                                                           AND l.pa_convenzione =   r.pa_convenzione
                                                           AND l.cognome = r.cognome
                                                           AND l.nome = r.nome
                                                           AND l.nascita = r.nascita
                                                           AND l.comune_di_nascita = r.comune_di_nascita)
                                                           OR(l.pa_convenzione = r.pa_convenzione
                                                                  AND Trim(l.codice_fiscale) ~ '^([A-Z]{6}[0-9LMNPQRSTUV]{2}[ABCDEHLMPRST]{1}[0-9LMNPQRSTUV]{2}[A-Z]{1}[0-9LMNPQRSTUV]{3}[A-Z]{1})$|([0-9]{11})$'
                                                                  AND Trim(l.codice_fiscale) = Trim(r.codice_fiscale) ) )
                                                           AND l.codice != r.codice
                                                           AND l.codice = n.codice
                                                           AND r.codice = m.codice
                                                           AND(COALESCE(n.pa_drevoca, '1800-01-01') = COALESCE(m.pa_drevoca, '1800-01-01'))
                                                   )
                        ORDER BY 1";

            using (command = GetNpgsqlCommand(query))
            {
                command.Parameters.AddWithValue("pa_medi", pa_medi ?? "");
                if (filter_query != "")
                {
                    int filter_index = 0;
                    // Enumeration order must match the order used when the filter text was built,
                    // so that each placeholder index lines up with its code.
                    foreach (var code in b.Codes)
                        command.Parameters.AddWithValue("filter_code" + filter_index++, code.Key);
                }

                using (NpgsqlDataReader reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Key is the higher code and value the lower one, the clone/master order
                        // that fix_cloned_patients expects.
                        return_value.Codes[reader.GetString(1)] = reader.GetString(0);
                    }

                    await reader.CloseAsync();
                }
            }
        }
        catch (Exception ex)
        {
            LogMultiLineError(nameof(get_code_cloned_patients), ex.Message, command?.CommandText, ex.StackTrace.ToString());
            throw ex;
        }

        LogInformation($"get_code_cloned_patients execution time: {DateTime.Now - start} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");
        return return_value;
    }

    /// <summary>
    /// Logs one partner message at a caller-chosen level and returns an empty Box. Without a
    /// "message" parameter the default text is logged.
    /// </summary>
    public override async Task<Box> write_on_log(Box request)
    {
        Box return_value = new Box();

        LogLevel loglevel = LogLevel.Information;
        string message = "No partner message";

        if (request.Parameters.ContainsKey("message"))
        {
            message = request.Parameters["message"];
        }

        if (request.Parameters.ContainsKey("LogLevel"))
        {
            // On failure TryParse leaves loglevel at the enum default, so it is reset to
            // Information. Names are matched case-sensitively, and numeric strings are also
            // accepted.
            if (!Enum.TryParse(request.Parameters["LogLevel"], out loglevel))
                loglevel = LogLevel.Information;
        }

        // The formatter returns the state string unchanged and no exception is attached, so the
        // log entry is exactly the composed text.
        _logger.Log(loglevel, default(EventId), "[NewRRS] Partner Message [" + UserId + "] [" + IP + "] " + message, null, (state, exception) => { return state.ToString(); });

        return return_value;
    }

    /// <summary>
    /// Each entry in b.Codes is treated as clone code (key) to master code (value), and
    /// b.Parameters["pa_medi"] names the owner for whom a full data merge is allowed. An exception
    /// on any pair stops the loop and is rethrown.
    /// </summary>
    public override async Task<Box> fix_cloned_patients(Box b)
    {
        Box return_value = new Box();

        var start = DateTime.Now;

        NpgsqlCommand command = null;

        try
        {
            // Checked once before the loop; the result decides for every pair whether rrs_log rows
            // are removed after a rename.
            bool rrs_log_exist = Tools.checkTableExists(this.connection, "rrs_log");

            foreach (var code in b.Codes)
            {
                // Skips self-pairs and pairs with an empty side, since neither can be merged.
                if (code.Key != code.Value && !String.IsNullOrEmpty(code.Value) && !String.IsNullOrEmpty(code.Key))
                {
                    string query;

                    // Not wrapped in using, so every exit path below disposes it explicitly before
                    // continuing.
                    NpgsqlCommand existclone_command = GetNpgsqlCommand();

                    // The pair is processed only if the clone still has a pazienti row linked to a
                    // nos_002 row whose pa_medi is not '0000008'. A pair already hidden or renamed
                    // in an earlier run is therefore skipped.
                    existclone_command.CommandText = "SELECT p.codice FROM pazienti p, nos_002 n WHERE p.codice = n.codice and n.pa_medi != '0000008' and  p.codice = @clone_code";
                    existclone_command.Parameters.AddWithValue("clone_code", code.Key);
                    // Bound now, though the first query does not use it, so the same command can
                    // run the master lookup below without adding parameters.
                    existclone_command.Parameters.AddWithValue("master_code", code.Value);

                    object dbRet = existclone_command.ExecuteScalar();

                    if (dbRet == null || dbRet == DBNull.Value)
                    {
                        existclone_command.Dispose();
                        continue;
                    }

                    string pa_medi = null;

                    // ExecuteScalar returns the first column of the first row: null when the
                    // master has no nos_002 row, and DBNull when that pa_medi is null.
                    existclone_command.CommandText = "SELECT n.pa_medi FROM nos_002 n WHERE n.codice = @master_code";

                    dbRet = existclone_command.ExecuteScalar();

                    // A master whose pa_medi is null is skipped, while a master with no nos_002
                    // row keeps pa_medi null and falls through to the rename branch.
                    if (dbRet == DBNull.Value)
                    {
                        existclone_command.Dispose();
                        continue;
                    }

                    if (dbRet != null)
                    {
                        pa_medi = (string)dbRet;
                    }

                    existclone_command.Dispose();

                    // Only when the master belongs to the same pa_medi as the request is the
                    // clone's data copied onto the master before the clone is hidden.
                    if (pa_medi != null && pa_medi == b.Parameters["pa_medi"])
                    {
                        Box get_request = new Box(); //to call emit_patient
                        Box set_request = new Box(); //tocall received_patient

                        /* costruisco la richiesta d desemissione paziente */
                        get_request.Codes[code.Key] = ""; //do it all it to the cloned patient
                        // These flags are passed through unchanged to emit_patients, whose
                        // handling of them decides what gets emitted.
                        get_request.Parameters["SyncPrescriptionsEnabled"] = "yes";
                        get_request.Parameters["BeginTransaction"] = "no";
                        get_request.Parameters["NotCheckMaxSizeExceed"] = "true";


                        // The Box returned for the clone becomes the request to received_patients,
                        // carrying the clone's emitted data.
                        set_request = await emit_patients(get_request);

                        /* testa di invio di una ricezione */
                        set_request.Parameters["userid"] = pa_medi;
                        // Keyed by the master code with the clone code as value, so the received
                        // data is applied under the master code.
                        set_request.Codes[code.Value] = code.Key; //Replacement 
                        set_request.Parameters["NoToken"] = "true";
                        set_request.Parameters["SyncPrescriptionsEnabled"] = "yes";

                        set_request.Parameters["BeginTransaction"] = "no";
                        set_request.Parameters["NotCheckDuplicated"] = "true";

                        set_request = await received_patients(set_request);

                        query = "SELECT p.codice FROM pazienti p, nos_002 n WHERE p.codice = n.codice and n.pa_medi != '0000008' and  p.codice = @clone_code";

                        // Parameters bound here serve both batches run on this command, so the
                        // insert below reuses @pa_medi, @clone_code and @master_code.
                        using (command = GetNpgsqlCommand(query))
                        {
                            command.Parameters.AddWithValue("pa_medi", pa_medi);
                            command.Parameters.AddWithValue("clone_code", code.Key);
                            command.Parameters.AddWithValue("master_code", code.Value);

                            // Hides the clone rather than deleting it: its nos_002 row moves to
                            // '0000008' with userid set to the owner and timestamps set to
                            // '1800-01-01'. agenda and famiglie references move to the master. The
                            // clone's family link, delstory rows other than 'accorpa_pazienti',
                            // and gettoni rows are removed.
                            command.CommandText = "UPDATE nos_002 set  userid = @pa_medi, pa_medi = '0000008', data_upd = '1800-01-01', time_last = '1800-01-01' where codice = @clone_code;" +
                                                    "UPDATE agenda set codice = @master_code where codice = @clone_code;" +
                                                    "UPDATE famiglie set code_capo = @master_code where code_capo = @clone_code;" +
                                                    "UPDATE nos_002 set cod_fam = null where codice = @clone_code;" +
                                                    "DELETE from delstory  WHERE codice = @clone_code and tabella != 'accorpa_pazienti';" + //exclude the replace
                                                    "DELETE FROM gettoni where info_id = @clone_code;";

                            // rec is the affected-row count reported for the whole six-statement
                            // batch, not for any single statement.
                            int rec = await command.ExecuteNonQueryAsync();
                            LogInformation($"hide the duplicated patient with code: {code.Key} setting pa_medi 0000008 and removed gettoni records. {rec}° records affected.");

                            // Records the clone-to-master link in cart_virtual under rowid
                            // 'ACCPAZI'. The NOT EXISTS guard keeps a repeated merge of the same
                            // clone from adding a second row. Timestamps are Europe/Rome local
                            // time without zone.
                            query = @"INSERT INTO CART_VIRTUAL ( codice,data_open,data_upd,time_last,rowid,userid,virtual_id,virtual_sub_id,item_id,valore ) 
                                                SELECT  @clone_code, now()::timestamptz AT TIME ZONE 'Europe/Rome', now()::timestamptz AT TIME ZONE 'Europe/Rome', now()::timestamptz AT TIME ZONE 'Europe/Rome', 'ACCPAZI', @pa_medi, 'sys_option', 'sys', 'accorpato', @master_code 
                                                WHERE NOT EXISTS ( select 1 from cart_virtual c where c.codice = @clone_code and c.rowid = 'ACCPAZI')";

                            command.CommandText = query;

                            rec = await command.ExecuteNonQueryAsync();
                            LogInformation($"Duplicated patient info saved in cart_virtual.{rec}° records affected");
                        }
                    }
                    else
                    {
                        // Three cases land here: master owned by '0000008' (delete the master,
                        // then rename), master with no nos_002 row (rename only), or master owned
                        // by another pa_medi (log and skip).
                        if (pa_medi == "0000008")
                        {
                            Box delete_request = new Box();
                            delete_request.Codes[code.Value] = "";
                            // The master row is removed first, so the rename below moves the clone
                            // onto the code the master had.
                            await delete_patients(delete_request);

                            LogInformation("Delete the patient with code:  " + code.Value + " assigned to 0000008 doctor.");
                        }
                        else if (pa_medi != null)
                        {
                            LogInformation("Cannot fix the patient with code:  " + code.Key + "  because  master patient " + code.Value + "  is assigned to " + pa_medi + " doctor and not to " + b.Parameters["pa_medi"] + ".");

                            // Skipping here also skips the optional delstory insert, so nothing
                            // records a merge that did not happen.
                            continue;
                        }

                        // The clone's pazienti row takes the master code, and agenda and famiglie
                        // follow. The clone's family link is cleared. delstory rows other than
                        // 'accorpa_pazienti' and gettoni rows are deleted, so earlier merge
                        // markers survive.
                        query = "UPDATE pazienti set codice = @master_code where codice = @clone_code;" +
                                "UPDATE agenda set codice = @master_code where codice = @clone_code; " +
                                "UPDATE famiglie set code_capo = @master_code where code_capo = @clone_code;" +
                                "UPDATE nos_002 set cod_fam = null where codice = @clone_code;" +
                                "DELETE from delstory  WHERE codice = @clone_code and tabella != 'accorpa_pazienti';" + //exclude the replace
                                "DELETE from gettoni  WHERE info_id = @clone_code;";


                        using (command = GetNpgsqlCommand(query))
                        {
                            command.Parameters.AddWithValue("clone_code", code.Key);
                            command.Parameters.AddWithValue("master_code", code.Value);

                            await command.ExecuteNonQueryAsync();
                            LogInformation("Duplicated patient updated master '" + code.Value + "' clone '" + code.Key + "'");

                            // rrs_log rows keyed by the clone code are removed only when the table
                            // was found at the start of the call.
                            if (rrs_log_exist)
                            {
                                command.CommandText = "DELETE from rrs_log  WHERE conn_id = @clone_code";
                                
                                await command.ExecuteNonQueryAsync();
                            }

                            LogInformation("fix the duplicated patient setting the old patient code: " + code.Key + " with the new code: " + code.Value);
                        }
                    } //end hide

                    // Runs after either branch, but only for pairs that reached this point; every
                    // continue above bypasses it.
                    if (b.Parameters.ContainsKey("insert_del_story"))
                    {
                        /* inserisco nel delstory  che deve essere aggiornato sul client perchè è stato fatto un accorpamento */
                        ShortGuid ds_id = Guid.NewGuid();

                        // ds_id is a ShortGuid of a new Guid formatted into the text, while the
                        // codes and userid go in as parameters. The 'accorpa_pazienti' tabella
                        // value is the one the DELETE batches above exclude, so this marker
                        // survives later merges involving the same code.
                        query = string.Format("insert into delstory( ds_id, riga_id, tabella, codice, userid, data_upd, time_last, accorpato_su ) values ( '{0}' , '', 'accorpa_pazienti', @clone_code, @userid, now()::timestamptz AT TIME ZONE 'Europe/Rome', now()::timestamptz AT TIME ZONE 'Europe/Rome', @master_code )", ds_id);

                        using (command = GetNpgsqlCommand(query))
                        {
                            command.Parameters.AddWithValue("clone_code", code.Key);
                            // A null pa_medi parameter is stored as an empty string.
                            command.Parameters.AddWithValue("userid", b.Parameters["pa_medi"] ?? "");
                            command.Parameters.AddWithValue("master_code", code.Value);

                            await command.ExecuteNonQueryAsync();

                            LogInformation("save accorpato_su on delstory");
                        }
                    }

                    pa_medi = null;
                }//end if code.Key != code.Value
            }//end foreach
        }
        catch (Exception ex)
        {
            // Compared with the other methods, this log also includes ex.Data and the full
            // ex.ToString(), so inner exceptions raised inside emit_patients, received_patients or
            // delete_patients are captured.
            LogMultiLineError(nameof(fix_cloned_patients), ex.Message, command?.CommandText, ex.StackTrace.ToString() + ex.Data?.ToString() + ex.ToString());

            throw ex;
        }

        LogInformation($"fix_cloned_patients execution time: {DateTime.Now - start} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");

        return return_value;
    }
}

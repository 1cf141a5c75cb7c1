/*
 * Handles user, doctor and token requests against PostgreSQL through the shared connection field.
 * Each override reads string values from the incoming Box's Parameters (and, for tokens, its
 * Codes), runs Npgsql commands built by GetNpgsqlCommand against users, autorizzazioni, nos_002
 * and gettoni, and returns a new Box with results in Parameters or Data. set_user_data,
 * insert_tokens and delete_tokens open a transaction, pass it to their command and commit only
 * after every statement ran, so an exception leaves the using block and disposes the transaction
 * uncommitted. Every method logs failures with LogMultiLineError, including the command text
 * active at the time, and rethrows.
 */
using System; 
using System.Data;
using System.Linq;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using CSharpVitamins;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NewRRS;

public partial class MilleRRS : RRS
{
    // Given the following packed data, the userid must be added to the users table if it doesn't already exist.
    // Packed data includes:
    //   pa_medi
    //   data_upd
    //   codice_regionale
    //   ut_usl
    //   distretto_usl
    //   ut_cf
    //   indirizzo
    //   citta
    //   time_last
    //   datapass
    //   nomepass
    //   datalog
    //   tipo_utente
    //   nomeuser
    //   cognomeuser
    //   parola
    //   time_accesso
    //   mw_attivazione
    //   abilitazione

    public override async Task<Box> set_user_data(Box b)
    {

        // Nothing is ever added to this Box, so callers learn the outcome only from whether the
        // task completes or throws.
        Box return_value = new Box();

        using (NpgsqlTransaction transaction = connection.BeginTransaction())
        {
            // Declared outside the try so the catch block can still log the last CommandText that
            // was set.
            NpgsqlCommand command = null;
            try
            {
                // One command object serves every statement below; its Parameters collection keeps
                // growing from statement to statement until the Clear before the last update, so
                // parameter names added in one step must not collide with names added earlier.
                using (var c = command = GetNpgsqlCommand("", transaction))
                {

                    // Without pa_medi no statement runs at all, and the empty transaction is still
                    // committed.
                    if (b.Parameters.ContainsKey("pa_medi"))
                    {
                        string query = "select data_upd from users where userid = @pa_medi";
                        command.CommandText = query;
                        command.Parameters.AddWithValue("@pa_medi", b.Parameters["pa_medi"]);
                        
                        NpgsqlDataReader reader = await command.ExecuteReaderAsync();
                    
                        
                        await reader.ReadAsync();
                        // Only whether a row exists matters here; the data_upd value itself is
                        // never read.
                        var HasRows = reader.HasRows;
                    
                        
                        // The reader must be closed before the same connection can run the next
                        // statement through the command.
                        await reader.CloseAsync();
                        reader.Dispose();


                        // The userid is new, so before inserting it the code checks that no other
                        // user already holds the same ut_cf.
                        if (!HasRows)
                        {
                            // Se non esiste, verificare se ut_cf esiste. Se esiste, restituire un errore.
                            query = "select userid from users where ut_cf = @check_ut_cf";
                            command.CommandText = query;
                            // ut_cf is read without a ContainsKey check, so it is required on this
                            // path; @pa_medi from the first query stays attached to the command.
                            command.Parameters.AddWithValue("@check_ut_cf", b.Parameters["ut_cf"]);
                            
                            reader = await command.ExecuteReaderAsync();
                        
                            
                            await reader.ReadAsync();
                            HasRows = reader.HasRows;
                            // No row means the ut_cf is free, and a new user row can be inserted.
                            if (!HasRows)
                            {
                                await reader.CloseAsync();
                                reader.Dispose();

                                // Se non esiste, insert into users.
                                query = @"INSERT INTO users(data_upd, time_last, datapass, datalog, time_accesso, userid, nomeuser, cognomeuser, codice_regionale, indirizzo, citta, ut_cf, ut_usl, distretto_usl, nomepass, tipo_utente, parola, provvisoria_pwd, mw_attivazione, abilitazione)
                                        SELECT @data_upd, @time_last, @datapass, @datalog, @time_accesso, @userid, @nomeuser, @cognomeuser, @codice_regionale, @indirizzo, @citta, @ut_cf, @ut_usl, @distretto_usl, @nomepass, @tipo_utente, @parola, 'N', @mw_attivazione, @abilitazione
                                        WHERE NOT EXISTS (
                                            SELECT 1
                                            FROM users
                                            WHERE userid = @userid
                                        );";
                                // INSERT ... SELECT ... WHERE NOT EXISTS turns the insert into a
                                // no-op if a row with this userid appears after the first check;
                                // provvisoria_pwd is always written as 'N' and is not taken from
                                // the Box.
                                command.CommandText = query;

                                // DateTime.Parse uses the current culture and throws on unparsable
                                // text, which reaches the catch block and leaves the transaction
                                // uncommitted.
                                command.Parameters.Add("@datalog", NpgsqlDbType.Timestamp).Value = DateTime.Parse(b.Parameters["datalog"]);
                                command.Parameters.Add("@time_accesso", NpgsqlDbType.Timestamp).Value = DateTime.Parse(b.Parameters["time_accesso"]);
                                command.Parameters.Add("@datapass", NpgsqlDbType.Timestamp).Value = DateTime.Parse(b.Parameters["datapass"]);
                                command.Parameters.Add("@time_last", NpgsqlDbType.Timestamp).Value = DateTime.Parse(b.Parameters["time_last"]);
                                command.Parameters.Add("@data_upd", NpgsqlDbType.Timestamp).Value = DateTime.Parse(b.Parameters["data_upd"]);
                                // @userid is bound from pa_medi, so the userid checked in the
                                // first query is the one inserted.
                                command.Parameters.Add("@userid", NpgsqlDbType.Varchar).Value = b.Parameters["pa_medi"];
                                command.Parameters.Add("@nomeuser", NpgsqlDbType.Varchar).Value = b.Parameters["nomeuser"];
                                command.Parameters.Add("@cognomeuser", NpgsqlDbType.Varchar).Value = b.Parameters["cognomeuser"];
                                command.Parameters.Add("@codice_regionale", NpgsqlDbType.Varchar).Value = b.Parameters["codice_regionale"];
                                command.Parameters.Add("@indirizzo", NpgsqlDbType.Varchar).Value = b.Parameters["indirizzo"];
                                command.Parameters.Add("@citta", NpgsqlDbType.Varchar).Value = b.Parameters["citta"];
                                command.Parameters.Add("@ut_cf", NpgsqlDbType.Varchar).Value = b.Parameters["ut_cf"];
                                command.Parameters.Add("@ut_usl", NpgsqlDbType.Varchar).Value = b.Parameters["ut_usl"];
                                command.Parameters.Add("@distretto_usl", NpgsqlDbType.Varchar).Value = b.Parameters["distretto_usl"];
                                command.Parameters.Add("@nomepass", NpgsqlDbType.Varchar).Value = b.Parameters["nomepass"];
                                command.Parameters.Add("@tipo_utente", NpgsqlDbType.Varchar).Value = b.Parameters["tipo_utente"];
                                command.Parameters.Add("@mw_attivazione", NpgsqlDbType.Varchar).Value = b.Parameters["mw_attivazione"];
                                command.Parameters.Add("@abilitazione", NpgsqlDbType.Varchar).Value = b.Parameters["abilitazione"];
                                command.Parameters.Add("@parola", NpgsqlDbType.Varchar).Value = b.Parameters["parola"];
                            
                                await command.ExecuteNonQueryAsync();
                            }
                            else
                            {
                                // Verificare se userid è diverso
                                string UserId = reader.GetString(0);
                            
                                // The reader is closed before the exception is thrown so the
                                // connection is not left with an open reader.
                                await reader.CloseAsync();
                                reader.Dispose();

                                // Example: pa_medi "A" is not in users but ut_cf "X" already
                                // belongs to userid "B", so nothing is inserted and this message
                                // names "B".
                                LogError("set_user_data: Cannot insert a new user because another with the same ut_cf " + b.Parameters["ut_cf"] + " exists but with differnt userid: " + UserId);
                                throw new System.Exception("set_user_data: Cannot insert a new user because another with the same ut_cf " + b.Parameters["ut_cf"] + " exists but with differnt userid: " + UserId);
                            }
                        }
                        else
                        {
                            // For an existing user, this first update only fills these three
                            // columns where they are NULL; for index 0 the generated fragment is
                            // "mw_attivazione = (CASE WHEN c.mw_attivazione is NULL THEN @param0
                            // ELSE c.mw_attivazione END)".
                            var update_user_column   = new List<string> {"mw_attivazione", "abilitazione", "parola"};
                            query =@"UPDATE users as c SET " + string.Join(", ", update_user_column.Select((key, i) => 
                                $"{key} = (CASE WHEN c.{key} is NULL THEN @param{i} ELSE c.{key} END)")) + 
                                " WHERE userid = @userid";

                            command.CommandText = query;
                            
                            for (int i = 0 ; i < update_user_column.Count; i++)
                            {
                                string col = update_user_column[i];
                                // The i used for the parameter name matches the i used in the SQL
                                // text, so @param0 carries the first column's value, @param1 the
                                // second, and so on.
                                command.Parameters.AddWithValue($"@param{i}", b.Parameters[col]);
                            }

                            command.Parameters.AddWithValue("@userid", b.Parameters["pa_medi"]);
                            await command.ExecuteNonQueryAsync();

                            // The second update overwrites these columns only when the stored
                            // data_upd is older than the incoming one; mw_attivazione and
                            // abilitazione are in both lists, so after the NULL-fill above they
                            // can still be replaced here when the incoming data is newer.
                            var set_user_columns      = new List<string> { "codice_regionale", "ut_usl", "distretto_usl", "ut_cf", "indirizzo", "citta", "data_upd","mw_attivazione", "abilitazione" };
                            // Clearing is required because @param0 to @param2 and @userid from the
                            // first update would otherwise clash with the names added for this
                            // statement.
                            command.Parameters.Clear();
                            // time_last is set by the database function now_ts() rather than taken
                            // from the Box.
                            query = @"UPDATE users SET " + string.Join(", ", set_user_columns.Select((col, i) => $"{col} = @param{i}")) + @", time_last = now_ts() WHERE data_upd < @data_upd AND userid = @userid";
                            command.CommandText = query;
                            
                            for (int i = 0 ; i < set_user_columns.Count; i++)
                            {
                                string col    = set_user_columns[i];
                                string value  = b.Parameters[col];
                                command.Parameters.AddWithValue($"@param{i}", value);
                            }
                            // On this path data_upd is bound as the incoming string through
                            // AddWithValue, not parsed with DateTime.Parse as on the insert path.
                            command.Parameters.AddWithValue("@data_upd", b.Parameters["data_upd"]);
                            command.Parameters.AddWithValue("@userid", b.Parameters["pa_medi"]);
                            
                            await command.ExecuteNonQueryAsync();
                        }
                    }
                }
                // Reached on every path that does not throw, including the one where pa_medi is
                // absent.
                await transaction.CommitAsync();
            }
            catch (System.Exception e)
            {
                LogMultiLineError("set_user_data", e.Message, command?.CommandText, e.StackTrace.ToString());
                throw e;
            }
        }
        return return_value;
    }
    /// <summary>
    /// Returns result "ok" unless the patient's active authorizations yield "privacy" or, when the
    /// patient has none, the doctor is missing from users ("unknown_doctor").
    /// </summary>
    public override async Task<Box> check_doctor_download_rights(Box b)
    {
        NpgsqlCommand     command = null;
        // Both keys are read at once without ContainsKey checks, so both are required even though
        // pa_medi is used only in the fallback lookup.
        string            patient_code  =  b.Parameters["patient_code"];
        string            pa_medi = b.Parameters["pa_medi"];
        Box return_value = new Box();
        
        return_value.Parameters["result"] = "ok";

        try
        {
            // Each active authorization row of the patient maps to '3' (esterni), '2'
            // (collaboratori) or '1' (titolare), and MAX keeps the highest; titolare plus
            // collaboratori gives '2' and stays "ok", titolare alone gives '1', and no matching
            // rows gives NULL.
            string query = "SELECT MAX(CASE WHEN a.tipo= 'esterni' THEN  '3' ELSE CASE WHEN a.tipo = 'collaboratori' THEN '2' ELSE '1' END END)  from autorizzazioni a WHERE a.tipo IN('titolare','collaboratori','esterni') AND a.attivata = '1' AND a.codice = @patient_code;";
            // No transaction is passed; this method only reads.
            using(var c = command = GetNpgsqlCommand(query, null))
            {
                command.Parameters.AddWithValue("@patient_code", patient_code);
                
                NpgsqlDataReader reader = await command.ExecuteReaderAsync();

                await reader.ReadAsync();
                // An aggregate query always returns one row, so the read always succeeds and NULL
                // signals that no authorization rows matched.
                if(!reader.IsDBNull(0))
                {
                    if(reader.GetString(0) == "1")    // maximum = privacy level --> the doctor cannot read this patient's data
                    {
                        return_value.Parameters["result"] = "privacy";
                    }
                }
                else
                {
                    // search in users table
                    reader.Close();
                    // Only the existence of the doctor's row is tested; the rrs_attivazione value
                    // is not read.
                    command.CommandText = "select rrs_attivazione  from users where userid = @pa_medi;";
                    command.Parameters.AddWithValue("@pa_medi", pa_medi);
                    
                    reader = await command.ExecuteReaderAsync();                
                    
                    await reader.ReadAsync();     
                    if(!reader.HasRows)
                    {
                        return_value.Parameters["result"] = "unknown_doctor";
                    }
                
                }
                reader.Close();
            };
        }
        catch (System.Exception e)
        {
            LogMultiLineError("check_doctor_download_rights", e.Message, command?.CommandText, e.StackTrace.ToString());
            throw e;
        }       

        return return_value;
    }

    /// <summary>
    /// Deletes the doctor and related rows only when no patient in nos_002 still has this doctor as
    /// pa_medi; otherwise it only writes a debug message.
    /// </summary>
    public override async Task<Box> delete_doctor(Box b)
    {
        NpgsqlCommand     command = null;
        Box return_value = new Box();

        using (NpgsqlTransaction transaction = connection.BeginTransaction())
        {
            try
            {
                string query = "SELECT COUNT(*) FROM nos_002 WHERE pa_medi = @userid";
                using(var c = command = GetNpgsqlCommand(query, null))
                {
                    command.Parameters.AddWithValue("@userid", b.Parameters["userid"]);

                    // Check if medico has associated patients
                    using (NpgsqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        await reader.ReadAsync();
                        // The count decides the branch: zero runs the batch of deletes, anything
                        // else leaves all data untouched.
                        if(reader.GetInt16(0) == 0)  
                        {
                            // The reader has to be closed before the delete batch can run on the
                            // same connection.
                            reader.Close();
                            // The statements run in order as one command text; the FAMIGLIE delete
                            // removes every family that has no row in nos_002, not only families
                            // tied to this doctor.
                            command.CommandText = @"DELETE FROM USERS          WHERE userid  = @userid;
                                                DELETE FROM GETTONI        WHERE info_id = @userid;
                                                DELETE FROM APP_QUEUE      WHERE RECEIVER_ID = @userid;
                                                DELETE FROM DELSTORY       WHERE CODICE IN (SELECT CODICE FROM nos_002 WHERE pa_medi = @userid);
                                                DELETE FROM FAMIGLIE       WHERE COD_FAM IN (SELECT F.COD_FAM FROM FAMIGLIE F LEFT OUTER JOIN  NOS_002 N ON N.COD_FAM = F.COD_FAM WHERE N.CODICE IS NULL);
                                                DELETE FROM USER_OPZIONI   WHERE userid  = @userid;";
                            
                            await command.ExecuteNonQueryAsync();

                            LogDebug("delete_doctor: '" + b.Parameters["userid"] + "'");
                        }
                        else
                        {
                            // The reader is still open in this branch, so the count can be read
                            // again for the message.
                            LogDebug($"delete_doctor: Not removed Doctor with userid: '{b.Parameters["userid"]}' because there are n°{reader.GetInt16(0)} patients.");
                        }
                    }
                }
                // Committed whether or not anything was deleted.
                await transaction.CommitAsync();
            }
            catch (System.Exception e)
            {
                LogMultiLineError("delete_doctor", e.Message, command?.CommandText, e.StackTrace.ToString());
                throw e;
            }
        }
        return return_value;
    }

    /// <summary>
    /// Returns a Box keyed by userid: in "rete" mode the value is the user's accesso_pubblico,
    /// otherwise it is the doctor's display name.
    /// </summary>
    public override async Task<Box> get_list_doctors(Box b)
    {
        NpgsqlCommand     command = null;

        Box return_value = new Box();

        string query;
        // The default filter keeps rows whose sono_ospite is not 'S', treating NULL as 'N'; the
        // presence of a "sono_ospite" key, whatever its value, flips it to rows equal to 'S', and
        // it is used only outside "rete" mode.
        string sono_ospite_bool = "coalesce(sono_ospite, 'N') <> 'S'";
        if (b.Parameters.ContainsKey("sono_ospite"))
        {
            sono_ospite_bool = "coalesce(sono_ospite, 'N') = 'S'";
        }

        try
        {
            // In "rete" mode the result lists every user who shares an accesso_pubblico with the
            // requested userid, the requested user included.
            if (b.Parameters.ContainsKey("rete"))
            {
                // When the link table exists, a user may hold several accesso_pubblico values, and
                // DISTINCT removes the duplicate rows the double join produces.
                if (Tools.checkTableExists(connection, "users_accessi_pubblici"))
                {
                    query = @"SELECT DISTINCT u.accesso_pubblico, u.userid
                                    FROM users u
                                    JOIN users_accessi_pubblici us ON u.userid = us.userid
                                    JOIN users_accessi_pubblici uap ON uap.accesso_pubblico = us.accesso_pubblico
                                    JOIN users u2 ON uap.userid = u2.userid
                                    WHERE u2.userid = @userid;";
                }
                else
                {
                    // Without the link table, the column on users is compared directly, and NULL
                    // is matched to NULL so users with no accesso_pubblico form one group
                    // together.
                    query = @"SELECT   u.accesso_pubblico, u.userid  FROM users u
                                       JOIN users u1 on u.accesso_pubblico = u1.accesso_pubblico or (u.accesso_pubblico is null and u1.accesso_pubblico is null) where u1.userid = @userid;";
                }
                using(var c = command = GetNpgsqlCommand(query, null))
                {
                    command.Parameters.AddWithValue("@userid", b.Parameters["userid"]);

                    using(var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // A user returned with two different accesso_pubblico values gets one
                            // entry, holding the value of the last row read; NULL becomes "".
                            return_value.Parameters[reader.GetString(1)] = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        }
                    }
                }
                return return_value;
            }

            // If the users table does not exist, no query runs and the empty Box is returned.
            if (Tools.checkTableExists(connection, "users"))
            {
                // Only tipo_utente 'T' rows are listed, with two fixed userids excluded; COALESCE
                // turns NULL names into "" so GetString does not meet NULL.
                query = @"SELECT coalesce(nomeuser, '') , coalesce(cognomeuser,''), userid FROM users WHERE  " + sono_ospite_bool + " AND tipo_utente = 'T' and userid <> '0000009' AND userid <> '0000008'";
                using(var c = command = GetNpgsqlCommand(query, null))
                {
                    using(var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // The value puts cognomeuser first: nomeuser "X" and cognomeuser "Y"
                            // give "Y X".
                            return_value.Parameters[reader.GetString(2)] = reader.GetString(1) + " " + reader.GetString(0);
                        }
                    }
                }
                return return_value;
            }
        }
        catch (System.Exception e)
        {
            LogMultiLineError("get_list_doctors", e.Message, command?.CommandText, e.StackTrace.ToString());
            throw e;
        }       

        return return_value;
    }

    public override async Task<Box> get_id_sincro(Box b)
    {
        Box return_value = new Box();
        NpgsqlCommand     command = null;

        // COALESCE returns "" when the stored id_sincro is NULL, so a present user always yields a
        // string.
        string query = @"SELECT COALESCE(id_sincro,'') FROM users WHERE userid = @userid";

        try
        {
            using(var c = command = GetNpgsqlCommand(query, null))
            {
                command.Parameters.AddWithValue("@userid", b.Parameters["userid"]);
                
                using(var reader = await command.ExecuteReaderAsync())
                {

                    await reader.ReadAsync();
                    // A missing user does not throw: the Box carries an "Error" message and
                    // "now_ts" set to "Error" instead of "id_sincro".
                    if(reader.HasRows)
                    {
                        return_value.Parameters["id_sincro"] = reader.GetString(0);
                    }
                    else
                    {
                        LogError("Userid: " + b.Parameters["userid"] + " is not present on users's table.");
                        return_value.Parameters["Error"] = "Userid: " + b.Parameters["userid"] + " is not present on users's table.";
                        return_value.Parameters["now_ts"] = "Error";
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            LogMultiLineError("get_id_sincro", e.Message, command?.CommandText, e.StackTrace.ToString());
            throw e;
        }
    

        return return_value;
    }

        /// <summary>
        /// Writes a new id_sincro and time_sincro for a user in a single UPDATE, without a
        /// transaction.
        /// </summary>
        public override async Task<Box> write_id_sincro(Box b)
    {
        Box return_value = new Box();
        NpgsqlCommand     command = null;


        try
        {
            using(var c = command = GetNpgsqlCommand("", null))
            {
                ShortGuid  id_sincro;

                // A caller-given id is used only when both set_id_sincro and id_sincro are
                // present; the string is converted through ShortGuid's cast.
                if(b.Parameters.ContainsKey("set_id_sincro") == true  && b.Parameters.ContainsKey("id_sincro"))
                {
                    id_sincro = (ShortGuid)b.Parameters["id_sincro"];
                }
                else
                {
                    // Otherwise a fresh Guid is generated and converted implicitly to ShortGuid.
                    id_sincro = Guid.NewGuid();
                }
                
                
                if(b.Parameters.ContainsKey("time_sincro") == false ||
                b.Parameters["time_sincro"] == null ||
                b.Parameters["time_sincro"] == "")
                {
                    // A missing or empty time_sincro is replaced with local time in "yyyy-MM-dd
                    // HH:mm:ss.fff" invariant form, written back into the incoming Box.
                    b.Parameters["time_sincro"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                }
    
                
                // Without an incoming id_sincro the new id is handed back to the caller, and rows
                // whose id_sincro starts with 'NoSync' are never changed.
                if(b.Parameters.ContainsKey("id_sincro") == false)
                {
                    return_value.Parameters["id_sincro"] = id_sincro;
                    command.CommandText = @"UPDATE users SET id_sincro = @id_sincro , time_sincro = @time_sincro  WHERE userid = @userid AND COALESCE( id_sincro, '') NOT LIKE 'NoSync%'";
                }
                else
                {
                    // With an incoming id_sincro, the row is updated only when its stored id
                    // differs from that value; when set_id_sincro was also given, the new and old
                    // values are the same string, and nothing is returned in the Box.
                    command.CommandText = @"UPDATE users SET id_sincro = @id_sincro , time_sincro = @time_sincro WHERE userid = @userid AND COALESCE ( id_sincro, '' ) <> @old_id_sincro AND COALESCE( id_sincro, '') NOT LIKE 'NoSync%'";
                    command.Parameters.AddWithValue("@old_id_sincro", b.Parameters["id_sincro"]);
                }

                // The id is stored as the ShortGuid's string form.
                command.Parameters.AddWithValue("@id_sincro", id_sincro.ToString());
                // NpgsqlDbType.Unknown sends the value as text and lets PostgreSQL convert it to
                // the column's type.
                command.Parameters.Add("@time_sincro", NpgsqlDbType.Unknown).Value = b.Parameters["time_sincro"];
                command.Parameters.AddWithValue("@userid", b.Parameters["userid"]);

                await command.ExecuteNonQueryAsync();
            }
        }
        catch (System.Exception e)
        {
            LogMultiLineError("write_id_sincro", e.Message, command?.CommandText, e.StackTrace.ToString());
            throw e;
        }

        return return_value;
    }

    /// <summary>
    /// Each entry of b.Codes becomes one gettoni row, with the key as info_id and the value as
    /// gettone_id, while origine, tipo and time_rilascio are shared by all rows.
    /// </summary>
    public override async Task<Box> insert_tokens(Box b)
    {
        NpgsqlCommand     command = null;

        Box return_value = new Box();
        int nRecordsInsert = 0;

        using (NpgsqlTransaction transaction = connection.BeginTransaction())
        { 
            try
            {
                string query;
                
                using (var c = command = GetNpgsqlCommand("", transaction))
                {
            
                    // The NOT EXISTS guard skips any gettone_id already present, so a duplicate
                    // affects zero rows rather than raising an error.
                    query =  @"INSERT INTO gettoni(gettone_id, origine, tipo, info_id, time_rilascio )" +
                                "SELECT  @gettone_id, @origine, @tipo, @info_id, @time_rilascio " +
                                        "WHERE NOT EXISTS ( SELECT 1 FROM gettoni  WHERE gettone_id = @gettone_id)" +
                                        ";";
                
                    command.CommandText = query;


                    // Parameters are declared once with their types and only their values change
                    // per row, so the one command serves every insert.
                    command.Parameters.Add("@time_rilascio", NpgsqlDbType.Timestamp);
                    command.Parameters.Add("@gettone_id", NpgsqlDbType.Varchar);
                    command.Parameters.Add("@origine", NpgsqlDbType.Varchar);
                    command.Parameters.Add("@tipo", NpgsqlDbType.Varchar);
                    command.Parameters.Add("@info_id", NpgsqlDbType.Varchar);

                    // Example: three codes where one gettone_id already exists give nRecordsInsert
                    // 2; two keys with the same value insert once, because the first row is
                    // visible to the second check inside the same transaction; empty Codes give 0.
                    foreach(var g in b.Codes.Keys)
                    {
                        // time_rilascio is parsed again on every pass, and an unparsable value
                        // throws before any row is committed.
                        command.Parameters["@time_rilascio"].Value = DateTime.Parse(b.Parameters["time_rilascio"]);
                        command.Parameters["@gettone_id"].Value = b.Codes[g];
                        command.Parameters["@origine"].Value = b.Parameters["origine"];
                        command.Parameters["@tipo"].Value = b.Parameters["tipo"];
                        command.Parameters["@info_id"].Value = g;

                        // Accumulate the number of record insert
                        nRecordsInsert += await command.ExecuteNonQueryAsync();
                    }
                }
                await transaction.CommitAsync();
            }
            catch (System.Exception e)
            {
                LogMultiLineError("insert_tokens", e.Message, command?.CommandText, e.StackTrace.ToString());
                throw e;
            }
        }

        // Ritorna la quantità di gettoni effettivamente inseriti.
        return_value.Parameters["nRecordsInsert"] = nRecordsInsert.ToString();

        return return_value;
    }

    /// <summary>
    /// Deletes origine 'E' rows from gettoni either by info_id and tipo or by a list of gettone_id
    /// values, and reports the affected row count as "RecordsDeleted".
    /// </summary>
    public override async Task<Box> delete_tokens(Box b)
    {
	    
        Box return_value = new Box();  

        DateTime start = DateTime.Now;

        NpgsqlCommand     command = null;

        using (NpgsqlTransaction transaction = connection.BeginTransaction())
        { 
            try
            {
                string query = null;

                // The tipo path is taken only for tipo 9, 4, 2 or 1 with info_id present and
                // removed_tokens absent; every other combination falls through to the
                // removed_tokens path.
                if(b.Parameters.ContainsKey("tipo"))
                {
                    if(b.Parameters["tipo"] == "9" ||   // operazione : time recovery           
                        b.Parameters["tipo"] == "4" ||  // operazione : delete TIPO=4
                            b.Parameters["tipo"] == "2" ||      // operazione : delete TIPO=2
                                b.Parameters["tipo"] == "1")            // priority
                    {
                        if(b.Parameters.ContainsKey("info_id") && !b.Parameters.ContainsKey("removed_tokens"))
                        {
                            string tipo    = b.Parameters["tipo"];
                            // Single quotes are doubled because info_id is placed inside a SQL
                            // string literal: a'b becomes 'a''b'; tipo needs no escaping since it
                            // can only be one of the four checked values.
                            string info_id = b.Parameters["info_id"].Replace("'", "''");
                            int minuti = 0;
                            if(b.Parameters.ContainsKey("minuti"))
                            {
                                // int.Parse throws on a non-numeric value; minuti 0 means no age
                                // limit, while 30 appends "AND time_rilascio <= NOW() - INTERVAL
                                // '30 minutes'".
                                minuti = int.Parse(b.Parameters["minuti"]);
                            }
                            if(tipo == "2")
                            {
                                // For tipo 2, info_id is matched as pa_medi, and tokens are
                                // deleted for every codice in nos_002 linked to that value.
                                query = @"DELETE  FROM GETTONI WHERE info_id IN (SELECT codice FROM nos_002 WHERE pa_medi = '" + info_id + @"')  AND tipo = '" + tipo + @"'" + (minuti == 0 ? "" : "  AND time_rilascio <= NOW() - INTERVAL '" + minuti.ToString() + " minutes'");
                            }
                            else
                            {
                                query = @"DELETE FROM GETTONI WHERE  info_id = '" + info_id + @"' AND tipo = '" + tipo + @"'" + (minuti == 0 ? "" : "  AND time_rilascio <= NOW() - INTERVAL '" + minuti.ToString() + " minutes'");
                            }
                        }
                    }
                }

                // Stays null on the tipo path, which is how the using block below knows whether to
                // bind the array parameter.
                string[] removed_tokens = null;
                if (query == null)
                {
                    // removed_tokens is a quoted, comma-separated list: its values are bound as a parameter
                    removed_tokens = Regex.Matches(b.Parameters["removed_tokens"], "'((?:[^']|'')*)'").Cast<Match>().Select(m => m.Groups[1].Value.Replace("''", "'")).ToArray();
                    if (String.IsNullOrEmpty(Settings.global.NEWRRS_INTERVAL_TOKENS_DELETE))
                    {

                        query = $@"delete from gettoni where origine = 'E' and gettone_id = ANY(@removed_tokens)";
                    }
                    else
                    {
                        query = $@"delete from gettoni where origine = 'E' and gettone_id = ANY(@removed_tokens)";
                    }
                }

                // Both paths share this command; only the removed_tokens path needs a parameter,
                // bound as a string array for ANY.
                using (var c = command = GetNpgsqlCommand(query, transaction))
                {
                    if (removed_tokens != null)
                        command.Parameters.AddWithValue("@removed_tokens", removed_tokens);

                    var rows = await command.ExecuteNonQueryAsync();
                    return_value.Parameters["RecordsDeleted"] = rows.ToString();
                }
                await transaction.CommitAsync();

                // The log records elapsed wall time and the sizes of the incoming and outgoing Box
                // from CalculateSize.
                LogInformation($"delete_tokens execution time: {DateTime.Now - start} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");
            }
            catch (System.Exception e)
            {
                LogMultiLineError("delete_tokens", e.Message, command?.CommandText, e.StackTrace.ToString());
                throw e;
            }
        }        
            return return_value;
    }

    

    /// <summary>
    /// Returns the requested tokens as one binary COPY blob in Data["gettoni"], except tipo 9,
    /// which returns only a Time_rilascio string.
    /// </summary>
    public override async Task<Box> get_emit_tokens(Box b)
    {
        NpgsqlCommand     command = null;

        Box return_value = new Box();

        DateTime start = DateTime.Now;

        using (NpgsqlTransaction transaction = connection.BeginTransaction())
        { 

            try
            {

                // Both tipo and info_id are read without ContainsKey checks, so both are required.
                string token_type = b.Parameters["tipo"];
                string info_id    = b.Parameters["info_id"];
                string query;

                if (token_type == "2")
                {
                    // With filtered_codes "yes" (any case), the result is restricted to patients
                    // named by the keys of b.Codes, each quoted and escaped: keys A and B produce
                    // 'A','B'.
                    if (b.Parameters.ContainsKey("filtered_codes") && b.Parameters["filtered_codes"].ToLower() == "yes")
                    {
                        string patient_codes = string.Join(",", b.Codes.Select(code => "'" + code.Key.Replace("'", "''") + "'"));

                        // token_type can only be "2" here, so it is placed in the text as is; COPY
                        // cannot take bound parameters, which is why the values are escaped and
                        // concatenated.
                        query =  @"COPY( SELECT g.gettone_id, g.time_rilascio 
                                                    FROM gettoni g
                                                    JOIN pazienti p ON g.info_id = p.codice
                                                    JOIN nos_002 n ON p.codice = n.codice
                                                    WHERE g.tipo = '" + token_type + @"'
                                                      AND g.origine = 'E'
                                                      AND n.pa_medi = '" + info_id.Replace("'", "''") + @"'
                                                      AND p.codice IN (" + patient_codes + @")
                                                ) TO STDOUT BINARY;";

                    }
                    else
                    {

                    // Without the filter, every tipo 2, origine 'E' token is returned for patients
                    // in pazienti whose nos_002 row has this pa_medi.
                    query     =  @"COPY( SELECT g.gettone_id, g.time_rilascio
                                                    FROM gettoni g
                                                    JOIN pazienti p ON g.info_id = p.codice
                                                    JOIN nos_002 n ON p.codice = n.codice
                                                    WHERE g.tipo = '" + token_type + @"'
                                                      AND g.origine = 'E'
                                                      AND n.pa_medi = '" + info_id.Replace("'", "''") + @"'
                                                ) TO STDOUT BINARY;";
                    }
                }
                else
                {
                    if (token_type == "9")
                    {
                        // A NULL time_rilascio is replaced with 1800-01-01, the same value used as
                        // the default for timeRec.
                        string timeRecovery = @"SELECT coalesce( time_rilascio, '1800-01-01' ) FROM gettoni WHERE tipo = '9' AND info_id = @info_id AND origine = 'E'";
                        DateTime timeRec = new DateTime(1800, 1, 1, 0, 0, 0);
                        using (var c = command = GetNpgsqlCommand(timeRecovery, null))
                        {
                            command.Parameters.AddWithValue("@info_id", info_id);
                            using (NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default))
                            {
                                // Only the first matching row is read; with no row,
                                // "Time_rilascio" is left out of the reply.
                                reader.Read();
                                if (reader.HasRows)
                                {
                                    timeRec = reader.GetDateTime(0);
                                    return_value.Parameters["Time_rilascio"] = timeRec.ToString("yyyy-MM-dd HH:mm:ss");
                                }
                            }
                        }

                        // Returning here disposes the transaction without a commit and skips the
                        // timing log; nothing was written, so nothing is lost.
                        return return_value;
                    }
                    else
                    {
                        // An empty info_id drops the info_id filter and selects every origine 'E'
                        // token of this tipo; rows come newest time_rilascio first.
                        query = "COPY(select gettone_id, time_rilascio from gettoni where " + (info_id.Length != 0 ? "info_id = '" + info_id.Replace("'", "''") + "'  and " : " ") + "tipo =  '" + token_type.Replace("'", "''") + "'  and origine = 'E'  order by time_rilascio DESC )  to STDout  BINARY;";
                    }
                }
                // The raw stream carries PostgreSQL's binary COPY format (header, tuples of two
                // fields, trailer), and ByteString.FromStream reads all of it into memory, so the
                // caller has to parse that format.
                using (NpgsqlRawCopyStream pgStream = await connection.BeginRawBinaryCopyAsync(query))
                {
                    // tipo and info_id are echoed back so the receiver can tell which request the
                    // blob answers.
                    return_value.Parameters["tipo"] = token_type;
                    return_value.Parameters["info_id"] = info_id;
                    return_value.Data["gettoni"] =
                        Google.Protobuf.ByteString.FromStream(pgStream);
                }
                await transaction.CommitAsync();


                // The log names the token type through MillewinDB.token.TokeName for the requested
                // tipo, plus elapsed time and the incoming and outgoing Box sizes.
                LogInformation($"get_emit_tokens token_type: '{b.Parameters["tipo"]}' '{MillewinDB.token.TokeName[b.Parameters["tipo"]]}' execution time: {DateTime.Now - start} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");

            }
            catch (System.Exception e)
            {
                LogMultiLineError("get_emit_tokens", e.Message, command?.CommandText, e.StackTrace.ToString());
                throw e;
            }
        }

        return return_value;

    }
}

/*
 * Merges one partner batch of patient data into the local PostgreSQL database. It runs inside its
 * own transaction, or inside the caller's when BeginTransaction is passed, and returns sync tokens
 * and duplicate mappings. The received pazienti and nos_002 rows are first staged in _memory
 * tables. Three queries there find duplicates inside the batch (merge_codes), duplicates of
 * database patients of the same doctor (std_codes), and clones already stored (id_after_clone).
 * When none of these appear and no received code exists yet, each table is bulk-copied straight
 * in. Otherwise the synchronized tables are staged, their patient codes rewritten to the surviving
 * codes, and merged by newer data_upd plus insertion of absent rows. Tokens go into gettoni,
 * merges into delstory, and clone pairs to fix_cloned_patients; write_id_sincro runs before the
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CSharpVitamins;
using Microsoft.Extensions.Logging;
using Npgsql;

public partial class MilleRRS: RRS
{
    /// <summary>
    /// Reads the Parameters keys userid, BeginTransaction, NotCheckDuplicated, NoToken and
    /// SyncPrescriptionsEnabled. Codes maps each received patient code to the partner's previous
    /// token, empty for a full send. Data holds one binary COPY payload per table name. The
    /// result's Codes carry a fresh token per accepted patient. Its Parameters carry the duplicate
    /// code pairs plus the counters CountDupPatOnMem and CountDupPatBetweenDB. Any exception is
    /// logged, rolls back the local transaction and is rethrown.
    /// </summary>
    public override async Task<NewRRS.Box> received_patients(NewRRS.Box b)
    {
        // Doubles each single quote so a value can sit inside a quoted SQL literal, e.g. O'Neil
        // becomes O''Neil. A null value stays null, which interpolation renders as an empty
        // literal. It is used wherever a received code or other text value is embedded in a
        // literal; table names, last_sync, token ids and hex patient ids are inserted without it.
        string Esc(string value) => value?.Replace("'", "''");

		// Filled while the method runs: Codes gets a token for each patient that receives one, and
		// Parameters gets duplicate code pairs and two counters. It is returned only when the try
		// block completes.
		NewRRS.Box return_value=new NewRRS.Box();
        // The doctor the batch belongs to. Duplicate searches against the database look only at
        // patients whose nos_002.pa_medi equals it, and it is written as userid on the delstory
        // merge records.
        string pa_medi = b.Parameters["userid"];
        // A differing UserId only adds a log line; the patients are still processed under the
        // received userid.
        if (UserId != "" && UserId != pa_medi)
            LogInformation($"received_patients: Guest doctor's patients, pa_medi = '{pa_medi}'");
        string aux_string;
        // merge_codes: duplicates found inside the batch, mapping the higher code to the lower
        // surviving code. The higher code's rows are folded into the survivor and deleted from
        // staging.
        Dictionary<string, string> merge_codes;
        // id_partners: working copy of b.Codes whose keys receive tokens at the end. Entries are
        // removed for patients owned by another doctor or replaced by a database duplicate, and
        // database codes are added in their place.
        Dictionary<string, string> id_partners;
        // id_after_clone: its keys are passed to get_code_cloned_patients at the end when
        // there_are_cloned_patient is set.
        Dictionary<string, string> id_after_clone;
        // std_codes: received code mapped to the code of an existing database patient of pa_medi
        // judged to be the same person. Staged rows of the received code are renamed to the
        // database code.
        Dictionary<string, string> std_codes;
        // id_before_clone: table name mapped to semicolon-joined DELETE statements against that
        // table's staging table. They are collected while delstory rows are applied and replayed
        // when the table is staged.
        Dictionary<string, string> id_before_clone;
        // Codes already stored under a different doctor. Their staged rows are purged and they
        // receive no token.
        List<string> listCodePatEliminati;
        string query;
        string last_sync;
        // Stays null when the caller passed BeginTransaction. In that case commands get no
        // transaction object from here, savepoints are skipped, and no commit or rollback happens
        // in this method.
        NpgsqlTransaction tran=null;
        // Declared outside the try so the catch can log command?.CommandText; a failure before the
        // first GetNpgsqlCommand logs null.
        NpgsqlCommand command = null;
        string[] alltables;
        DateTime start_time=DateTime.Now;
        // True selects the fast path, where each received table is bulk-copied straight into its
        // real table. Any existing code, duplicate or clone found below sets it false and selects
        // the staged merge path.
        bool was_copy_from = true;
        // Set when a direct COPY hit a unique violation and was rolled back to its savepoint. The
        // restarted pass then reloads the pazienti and nos_002 staging tables, which were emptied
        // after their direct copy.
        bool were_fixed_patients = false;
        NpgsqlDataReader rdr;
        id_after_clone = new Dictionary<string, string>();
        std_codes = new Dictionary<string, string>();
        id_partners = new Dictionary<string, string>();
        id_before_clone = new Dictionary<string, string>();
        listCodePatEliminati = new List<string>();
        // MillewinDB supplies each staging table's DDL, the column lists and key columns every
        // dynamic statement below is built from, and the ordered list of synchronized tables.
        MillewinDB millewin = MillewinDB.GetIstance();
        // Copied so the removals and additions below leave b.Codes intact; b.Codes itself still
        // feeds the existence query and the error log.
        foreach (var code in b.Codes.Keys)
            id_partners[code] = b.Codes[code];
        // A transaction is opened here only when the caller did not announce one of its own.
        if (!b.Parameters.ContainsKey("BeginTransaction"))
            tran = connection.BeginTransaction();
        try {
            // The database clock is read once and formatted as text with millisecond precision in
            // the invariant culture, giving last_sync. It becomes time_last of staged and agenda
            // rows and the release time of the tokens, so all rows of one call share one stamp.
            // The same command object is reused for every later statement, so they all run in
            // tran.
            command = GetNpgsqlCommand("SELECT NOW_TS();", tran);
            using (rdr = await command.ExecuteReaderAsync()) {
                await rdr.ReadAsync();
                last_sync = rdr.GetDateTime(0).ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                await rdr.CloseAsync();
            }
            // pazienti and nos_002 are staged before anything else because all three duplicate
            // searches join these two staging tables.
            List<string> memory_tables = new List<string>();
			memory_tables.Add("pazienti");
            memory_tables.Add("nos_002");
            foreach (string t in memory_tables) {
                // Creates t_memory from the DDL millewin returns, then streams the partner's
                // payload into it with binary COPY. Both "pazienti" and "nos_002" must be present
                // in b.Data. The column list must follow the payload's field order, since binary
                // COPY maps fields by position.
                query = millewin.get_DDL_PostgresTemporary(t);
                command.CommandText = query;
                _ = await command.ExecuteNonQueryAsync();
                query = @"COPY " + t + "_memory(" + millewin.get_DDL_Columns(t) + ") from  STDin BINARY";
                command.CommandText = query;
                // The bytes are sent as they are, so the payload must already be in PostgreSQL
                // binary COPY format; disposing the writer ends the COPY.
                using (var writer = await connection.BeginRawBinaryCopyAsync(query))
                    writer.Write(b.Data[t].ToByteArray());
                // Refreshes planner statistics on the freshly filled staging table, which the
                // self-joins below depend on.
                command.CommandText = $"ANALYZE {t}_memory;";
                _ = await command.ExecuteNonQueryAsync();
            }

            // Ordered list driving the per-table loop below. Its order decides which tables come
            // after delstory, and only those get id_before_clone deletions replayed.
            alltables = millewin.get_List_Sincro_Tables();
            merge_codes = new Dictionary<string, string>();

            LogInformation(string.Format("received_patients: received data for n°{0} patients.",id_partners.Count));

            // Debug-only trace, skipped when NotCheckDuplicated is set, and it changes no state.
            // It lists each staged patient with the partner's previous token, or "is a full emit"
            // when that token is empty. Then it lists each id_partners code with no staged row,
            // which the log reads as the partner sending only changes.
            if (_logger.IsEnabled(LogLevel.Debug) && !b.Parameters.ContainsKey("NotCheckDuplicated")) {
                List<string> lsNotChanged = new List<string>();
                command.CommandText = @"SELECT p.codice, coalesce(p.codice_fiscale,'NULL'), coalesce(p.cognome,'NULL'), coalesce(p.nome,'NULL'), coalesce(p.nascita,'1800-01-01'), coalesce( p.comune_di_nascita, 'NULL'), coalesce( p.pa_convenzione, 'NULL' ),  coalesce(n.pa_drevoca, '1800-01-01') 
                                         FROM pazienti_memory p , nos_002_memory n WHERE p.codice = n.codice ORDER BY 1";
                using (rdr = await command.ExecuteReaderAsync() ) {
                    while (await rdr.ReadAsync()) {
                        LogDebug($"Received: {rdr[0]} - {rdr[1]} {rdr[2]} {rdr[3]} - nascita: {rdr[4]} comune n.: {rdr[5]} conv.: {rdr[6]} revoca: {rdr[7]} last sync: {(!string.IsNullOrEmpty(id_partners[rdr.GetString(0)]) ? id_partners[rdr.GetString(0)] : " is a full emit ")}");
                        lsNotChanged.Add(rdr.GetString(0));
                    }
                    await rdr.CloseAsync();
                }
                foreach (var pp in id_partners)
                    if (!lsNotChanged.Contains(pp.Key))
                        LogDebug($"Received: {pp.Key} there was an old token with data: {pp.Value}, so partner emitted only delta data.");
            }

            // Finds which received codes already exist in the database; if none do, was_copy_from
            // stays true. A code held by a doctor other than pa_medi and other than '0000008' is
            // rejected. E.g. code A1 stored with pa_medi D2 while pa_medi is D1 goes to
            // listCodePatEliminati and loses its id_partners entry, so it gets no token. Its
            // staged rows are then deleted below.
            command.CommandText = $@"SELECT n.codice, n.pa_medi FROM pazienti p JOIN nos_002 n ON p.codice = n.codice WHERE  p.codice IN ({string.Join(",", from string code in b.Codes.Keys select $"'{Esc(code)}'")})";
            using (rdr = await command.ExecuteReaderAsync() ) {
                was_copy_from = true;
                while (await rdr.ReadAsync()) {
                    // Any existing code switches to the staged path, including one that passes the
                    // owner check.
                    was_copy_from = false;
                    if (rdr.GetString(1)!="0000008" && rdr.GetString(1)!=pa_medi) {
                        listCodePatEliminati.Add(rdr.GetString(0));
                        id_partners.Remove(rdr.GetString(0));
                        LogError($"Critical Error: patient with the same code but different owners: patient code {rdr.GetString(0)} pa_medi source {pa_medi} pa_medi target {rdr.GetString(1)}");
                    }
                }
                await rdr.CloseAsync();

                // Removes the rejected patients from both patient staging tables so none of their
                // data reaches the database.
                if (listCodePatEliminati.Count > 0) {
                    command.CommandText = $@"DELETE FROM pazienti_memory WHERE codice IN ({string.Join(",", from string code in listCodePatEliminati select $"'{Esc(code)}'")});
                                             DELETE FROM nos_002_memory  WHERE codice IN ({ string.Join(",", from string code in listCodePatEliminati select $"'{Esc(code)}'") });";
                    _ = await command.ExecuteNonQueryAsync();
                }
            }
            // Start time for the slow-query warning, which is only logged (not thrown) when a
            // duplicate search takes over 10 seconds.
            DateTime vStart = DateTime.Now;
            // Finds duplicate pairs inside the batch. l and r match when pa_convenzione agrees and
            // either of two rules holds. Either one of them lacks codice_fiscale and surname,
            // name, birth date and birth place all agree, or l's trimmed codice_fiscale passes the
            // regular expression and equals r's. Both must also share pa_medi and revocation date,
            // a null date counting as 1800-01-01. The NOT IN subquery drops each pair whose lower
            // code is the higher code of another pair, so chains collapse onto the lowest code.
            if (!b.Parameters.ContainsKey("NotCheckDuplicated")) {
                command.CommandText = @"SELECT    COALESCE(l.cognome, 'NULL'),
                                                   COALESCE(l.nome, 'NULL'),
                                                   COALESCE(r.cognome, 'NULL'),
                                                   COALESCE(r.nome, 'NULL'),
                                                   l.codice,
                                                   r.codice,
                                                   COALESCE(l.codice_fiscale, 'NULL'),
                                                   COALESCE(r.codice_fiscale, 'NULL')
                                            FROM   pazienti_memory l,
                                                   pazienti_memory r,
                                                   nos_002_memory  n,
                                                   nos_002_memory  m
                                            WHERE  l.codice < r.codice
                                                   AND ( ( ( COALESCE(l.codice_fiscale, '') = '' OR COALESCE(r.codice_fiscale, '') = '' )
                                                           AND l.pa_convenzione = r.pa_convenzione
                                                           AND l.cognome = r.cognome
                                                           AND l.nome = r.nome
                                                           AND l.nascita = r.nascita
                                                           AND l.comune_di_nascita = r.comune_di_nascita )
                                                          OR ( l.pa_convenzione = r.pa_convenzione
                                                                AND Trim(l.codice_fiscale) ~ '^([A-Z]{6}[0-9LMNPQRSTUV]{2}[ABCDEHLMPRST]{1}[0-9LMNPQRSTUV]{2}[A-Z]{1}[0-9LMNPQRSTUV]{3}[A-Z]{1})$|([0-9]{11})$'
                                                                AND Trim(l.codice_fiscale) = Trim(r.codice_fiscale) ) )
                                                   AND l.codice != r.codice
AND n.pa_medi = m.pa_medi
                                                   AND l.codice = n.codice
                                                   AND r.codice = m.codice
                                                   AND ( COALESCE (n.pa_drevoca, '1800-01-01') = COALESCE (m.pa_drevoca, '1800-01-01'))
                                                   AND l.codice NOT IN (SELECT r.codice
                                                                        FROM   pazienti_memory l,
                                                                               pazienti_memory r,
                                                                               nos_002_memory  n,
                                                                               nos_002_memory  m
                                                                        WHERE  l.codice < r.codice
                                                                               AND ( ( ( COALESCE(l.codice_fiscale, '') = '' OR COALESCE(r.codice_fiscale, '') = '' )
                                                                                       AND l.pa_convenzione =  r.pa_convenzione
                                                                                       AND l.cognome = r.cognome
                                                                                       AND l.nome = r.nome
                                                                                       AND l.nascita = r.nascita
                                                                                       AND l.comune_di_nascita = r.comune_di_nascita )
                                                                                      OR ( l.pa_convenzione =  r.pa_convenzione
                                                                                           AND Trim(l.codice_fiscale) ~ '^([A-Z]{6}[0-9LMNPQRSTUV]{2}[ABCDEHLMPRST]{1}[0-9LMNPQRSTUV]{2}[A-Z]{1}[0-9LMNPQRSTUV]{3}[A-Z]{1})$|([0-9]{11})$'
                                                                                           AND Trim(l.codice_fiscale) = Trim(r.codice_fiscale) ) )
                                                                               AND l.codice != r.codice
AND n.pa_medi = m.pa_medi
                                                                               AND l.codice = n.codice
                                                                               AND r.codice = m.codice
                                                                               AND ( COALESCE (n.pa_drevoca, '1800-01-01') = COALESCE (m.pa_drevoca, '1800-01-01')))
                                            ORDER  BY 5 ";
                // E.g. codes 10, 20 and 30 for one person give pairs (10,20), (10,30) and (20,30).
                // 20 is the higher side of (10,20), so (20,30) is dropped and merge_codes becomes
                // {20→10, 30→10}. Every pair found also sets was_copy_from false.
                using (rdr = await command.ExecuteReaderAsync() ) {
                    while (await rdr.ReadAsync()) {
                        was_copy_from = false;
                        merge_codes[rdr.GetString(5)] = rdr.GetString(4);
                        LogDebug($"Duplicated patients on data received: {rdr.GetString(0)} {rdr.GetString(1)} | {rdr.GetString(2)} {rdr.GetString(3)}   {rdr.GetString(4)}  -   {rdr.GetString(5)} {rdr.GetString(6)}  -  {rdr.GetString(7)} ");
                    }
                    await rdr.CloseAsync();

                    if ((DateTime.Now-vStart).TotalSeconds > 10)
                        LogMultiLineError("Received_patietns", "attention this query take more than 10 seconds", command.CommandText, $"Total execution time: {(DateTime.Now - vStart).TotalSeconds}");

                    // For each pair, in both staging tables, four steps run. First the survivor's
                    // NULL columns are filled from the duplicate. Then the duplicate's NULL
                    // columns are filled from the survivor. Then every non-codice column of the
                    // duplicate is copied over the survivor when the duplicate's data_upd is
                    // later. Finally the duplicate is deleted. Step two stops a newer duplicate
                    // from carrying its NULLs onto the survivor.
                    foreach (string t in memory_tables) {
                        string t_ddl = millewin.get_DDL_Columns(t);
                        millewin.get_Table_Keys(t);
                        string[] columns = t_ddl.Split(new char[] { ',' });
                        // E.g. survivor tel '1', email NULL and older data_upd; duplicate tel
                        // NULL, email 'x'. Step one gives the survivor email 'x'. Step two gives
                        // the duplicate tel '1'. The newer-wins copy then leaves the survivor with
                        // both values.
                        foreach (var p in merge_codes) {
                            query = $@"UPDATE {t}_memory as c SET {string.Join( ",", from string key2 in columns select $"{key2} = (CASE WHEN c.{key2} is NULL THEN m.{key2}  else c.{key2} end )")} FROM 
                                        (SELECT {t_ddl} FROM {t}_memory x WHERE x.codice = '{Esc(p.Key)}' ) AS  m WHERE c.codice = '{Esc(p.Value)}';";
                            command.CommandText = query;
                            _ = await command.ExecuteNonQueryAsync();
                            query = $@"UPDATE {t}_memory as c SET {string.Join(",", from string key2 in columns select $"{key2} = (CASE WHEN c.{key2} is NULL THEN m.{key2}  else c.{key2} end )")} FROM 
                                        (SELECT {t_ddl} FROM {t}_memory x WHERE x.codice = '{Esc(p.Value)}' ) AS  m WHERE c.codice = '{Esc(p.Key)}';";
                            command.CommandText = query;
                            _ = await command.ExecuteNonQueryAsync();
                            query = $@"UPDATE {t}_memory as c SET {string.Join(",",from string key2 in columns where key2 != null && key2 != "codice" select $"{key2} = m.{key2}")} FROM 
                                        (SELECT  {string.Join(",", from string key2 in columns where key2 != null && key2 != "codice" select key2?? "")} FROM {t}_memory x WHERE x.codice = '{Esc(p.Key)}' ) AS m WHERE c.codice = '{Esc(p.Value)}' and m.data_upd > c.data_upd;";
                            command.CommandText = query;
                            _ = await command.ExecuteNonQueryAsync();
                            command.CommandText = $@"DELETE FROM {t}_memory WHERE codice =  '{Esc(p.Key)}';";
                            _ = await command.ExecuteNonQueryAsync();
                        }
                    }
                    // Appointments of each duplicate in the real agenda table are repointed to its
                    // survivor and stamped with last_sync, before any staged data is written.
                    foreach (var p in merge_codes) {
                        query = @"UPDATE agenda set codice = '" + Esc(p.Value) + "',  time_last = '" + last_sync + "' where codice = '" + Esc(p.Key) + "'";
                        command.CommandText = query;
                        _ = await command.ExecuteNonQueryAsync();
                    }
                }
            }

            // Debug-only listing of the staged patients left after the in-batch merge.
            if (_logger.IsEnabled(LogLevel.Debug) && merge_codes.Count > 0) {
                command.CommandText = @"SELECT p.codice, coalesce(p.codice_fiscale,'NULL'), coalesce(p.cognome,'NULL'), coalesce(p.nome,'NULL'), coalesce(p.nascita,'1800-01-01'), coalesce( p.comune_di_nascita, 'NULL'), coalesce( p.pa_convenzione, 'NULL' ),  coalesce(n.pa_drevoca, '1800-01-01') 
                                         FROM pazienti_memory p , nos_002_memory n WHERE p.codice = n.codice ORDER BY 1";
                using (rdr = await command.ExecuteReaderAsync() ) {
                    while (await rdr.ReadAsync())
                        LogDebug($"Survivor: {rdr[0]}  -   {rdr[1]} {rdr[2]} {rdr[3]} -  nascita: {rdr[4]} comune nasc.: {rdr[5]}  convenzione: {rdr[6]}  revoca: {rdr[7]}");
                    await rdr.CloseAsync();
                }
            }

            // Matches staged patients of pa_medi not yet stored under pa_medi against existing
            // database patients of pa_medi. It uses the in-batch identity rules plus equal
            // revocation dates. The correlated subquery with ORDER BY 1 LIMIT 1 picks one database
            // code per staged row, the lowest p.codice, so each staged code gets a single target.
            if (!b.Parameters.ContainsKey("NotCheckDuplicated")) {
                vStart = DateTime.Now;
                command.CommandText = @"SELECT    COALESCE(u.cognome, 'NULL'),
                                                   COALESCE(l.cognome, 'NULL'),
                                                   COALESCE(u.nome, 'NULL'),
                                                   COALESCE(l.nome, 'NULL'),
                                                   u.codice,
                                                   l.codice,
                                                   COALESCE(u.nascita,'1800-01-01'),
                                                   COALESCE(l.nascita,'1800-01-01'),
                                                   COALESCE(u.comune_di_nascita, ''), 
                                                   COALESCE(l.comune_di_nascita, ''), 
                                                   COALESCE(u.pa_convenzione, 'NULL' ),  
                                                   COALESCE(l.pa_convenzione, 'NULL' ),  
                                                   COALESCE(u.codice_fiscale, 'NULL'),
                                                   COALESCE(l.codice_fiscale, 'NULL'),
                                                   COALESCE(o.pa_drevoca, '1800-01-01'), 
                                                   COALESCE(n.pa_drevoca, '1800-01-01')
                                              
                                          FROM   pazienti_memory l,
                                                 nos_002_memory n,
                                                 pazienti u, 
                                                 nos_002 o
                                          WHERE 
                                               n.pa_medi = '" + Esc(pa_medi) + @"' and
                                               l.codice = n.codice and 
                                               u.codice = o.codice
                                               AND NOT EXISTS(SELECT 1   FROM   pazienti AS p, nos_002 m  WHERE m.pa_medi = '" + Esc(pa_medi) + @"' AND p.codice = m.codice AND p.codice = l.codice)
                                               AND u.codice = 
                                               (SELECT p.codice
                                                               FROM   pazienti AS p, nos_002 m
                                                               WHERE
                                                                      p.codice = m.codice     AND
                       		                                          m.pa_medi = '" + Esc(pa_medi) + @"' AND
                                                                      l.codice != p.codice    AND
                                                                      ( 
                                                                        (     ( Coalesce(l.codice_fiscale, '') = '' OR Coalesce(p.codice_fiscale, '') = '' )
                                                                              AND l.pa_convenzione = p.pa_convenzione
                                                                              AND l.cognome = p.cognome
                                                                              AND l.nome = p.nome
                                                                              AND l.nascita = p.nascita
                                                                              AND l.comune_di_nascita = p.comune_di_nascita 
                                                                        )
                                                                        OR 
                                                                        (     l.pa_convenzione = p.pa_convenzione
                                                                              AND Trim(l.codice_fiscale) ~ '^([A-Z]{6}[0-9LMNPQRSTUV]{2}[ABCDEHLMPRST]{1}[0-9LMNPQRSTUV]{2}[A-Z]{1}[0-9LMNPQRSTUV]{3}[A-Z]{1})$|([0-9]{11})$'
                                                                              AND Trim(l.codice_fiscale) = Trim(p.codice_fiscale)
                                                                       ) 
                                                                     )
                                                                     AND ( Coalesce(n.pa_drevoca, '1800-01-01') = Coalesce(m.pa_drevoca, '1800-01-01') )
                                                               ORDER  BY 1
                                                               LIMIT  1)
                                        ORDER  BY 5";
                using (rdr = await command.ExecuteReaderAsync()) {
                    while (await rdr.ReadAsync()) {
                        was_copy_from = false;
                        // Maps the staged code to the database code. The staged code leaves
                        // id_partners and the database code enters it with an empty value, so the
                        // later token belongs to the surviving database patient. E.g. staged N7
                        // matching database P3 gives std_codes {N7→P3} and an id_partners entry
                        // for P3.
                        std_codes[rdr.GetString(5)] = rdr.GetString(4);
                        LogDebug($@"Duplicated patients between the databases: (database)-> {rdr[0]} {rdr[2]} {rdr[4]} {rdr[6]} {rdr[8]} {rdr[10]} {rdr[12]} {rdr[14]}
                                                                                    (memory)  -> {rdr[1]} {rdr[3]} {rdr[5]} {rdr[7]} {rdr[9]} {rdr[11]} {rdr[13]} {rdr[15]}");
                        id_partners.Remove(rdr.GetString(5));
                        id_partners[rdr.GetString(4)] = "";
                    }
                    await rdr.CloseAsync();
                    if ((DateTime.Now-vStart).TotalSeconds > 10)
                        LogMultiLineError("Received_patietns", "attention this query take more than 10 seconds", command.CommandText, $"Total execution time: {(DateTime.Now - vStart).TotalSeconds}");
                }
            }
            else if (id_partners.Count > 0) {
                was_copy_from = false;
                std_codes[id_partners.First().Value] = id_partners.First().Key;
                LogDebug($@"Received patients function called by fix_cloned_patient: (master patient)-> {id_partners.First().Key}
                                                                                                  (cloned patient)-> {id_partners.First().Value}");
            }


            // Third search: staged patients already stored under pa_medi that still match another
            // database patient of pa_medi by the same rules. Both records are already in the
            // database, so nothing is renamed. Instead the pair goes to id_after_clone for
            // get_code_cloned_patients after the merge.
            bool there_are_cloned_patient = false;
            if (!b.Parameters.ContainsKey("NotCheckDuplicated")) {
                vStart = DateTime.Now;
                command.CommandText = @"SELECT    COALESCE(l.cognome, 'NULL'),
                                                   COALESCE(l.nome, 'NULL'),
                                                   COALESCE(u.cognome, 'NULL'),
                                                   COALESCE(u.nome, 'NULL'),
                                                   u.codice,
                                                   l.codice,
                                                   COALESCE(l.codice_fiscale, ''),
                                                   COALESCE(u.codice_fiscale, ''),
                                                   COALESCE(n.pa_drevoca, '1800-01-01'),
                                                   COALESCE(o.pa_drevoca, '1800-01-01') 
                                          FROM     pazienti_memory l,
                                                   nos_002_memory n,
                                                   pazienti u, 
                                                   nos_002 o
                                          WHERE 
                                               n.pa_medi = '" + Esc(pa_medi) + @"' and
                                               l.codice = n.codice and 
                                               u.codice = o.codice
                                               AND  EXISTS(SELECT 1   FROM   pazienti AS p, nos_002 m  WHERE  ( m.pa_medi = '" + Esc(pa_medi) + @"'  )  AND p.codice = m.codice AND p.codice = l.codice)
                                               AND u.codice = 
                                               (SELECT p.codice
                                                               FROM   pazienti AS p, nos_002 m
                                                               WHERE
                                                                      p.codice = m.codice     AND
                       		                                          m.pa_medi = '" + Esc(pa_medi) + @"' AND
                                                                      l.codice != p.codice    AND
                                                                      ( 
                                                                        (     ( Coalesce(l.codice_fiscale, '') = '' OR Coalesce(p.codice_fiscale, '') = '' )
                                                                              AND l.pa_convenzione = p.pa_convenzione
                                                                              AND l.cognome = p.cognome
                                                                              AND l.nome = p.nome
                                                                              AND l.nascita = p.nascita
                                                                              AND l.comune_di_nascita = p.comune_di_nascita 
                                                                        )
                                                                        OR 
                                                                        (     l.pa_convenzione = p.pa_convenzione
                                                                              AND Trim(l.codice_fiscale) ~ '^([A-Z]{6}[0-9LMNPQRSTUV]{2}[ABCDEHLMPRST]{1}[0-9LMNPQRSTUV]{2}[A-Z]{1}[0-9LMNPQRSTUV]{3}[A-Z]{1})$|([0-9]{11})$'
                                                                              AND Trim(l.codice_fiscale) = Trim(p.codice_fiscale)
                                                                       ) 
                                                                     )
                                                                     AND ( Coalesce(n.pa_drevoca, '1800-01-01') = Coalesce(m.pa_drevoca, '1800-01-01') )
                                                               ORDER  BY 1
                                                               LIMIT  1)
                                        ORDER  BY 5";
                using (rdr = await command.ExecuteReaderAsync()) {
                    while (await rdr.ReadAsync()) {
                        there_are_cloned_patient = true;
                        was_copy_from = false;
                        id_after_clone[rdr.GetString(5)] = rdr.GetString(4);
                        LogInformation($"Patients that could be cloned at the end of synchronize: {rdr.GetString(0)} {rdr.GetString(1)} | {rdr.GetString(2)} {rdr.GetString(3)}   {rdr.GetString(4)}  -   {rdr.GetString(5)} {rdr.GetString(6)}  -  {rdr.GetString(7)} ");
                        // A std_codes entry targeting this staged code is dropped, because that
                        // code belongs to a clone pair handled at the end.
                        foreach (string code in std_codes.Keys.ToList())
                            if (std_codes[code] == rdr.GetString(5)) {
                                LogInformation("remove the patients from MergeCode : " + code + " - " + rdr.GetString(5));
                                std_codes.Remove(code);
                            }
                    }
                    await rdr.CloseAsync();

                    if ((DateTime.Now - vStart).TotalSeconds > 10)
                        LogMultiLineError("Received_patietns", "attention this query take more than 10 seconds", command.CommandText, $"Total execution time: {(DateTime.Now - vStart).TotalSeconds}");
                }
            }

            // Staged path only. Each std_codes key is renamed to its database code in both staging
            // tables, but only when the database code is not already staged there. When no row
            // changes (the target was sent too, or the key is not staged), the pair is treated as
            // a clone. It is recorded in id_after_clone as database code to staged code and
            // removed from std_codes. Because pazienti is handled first, a pair removed there is
            // not renamed in nos_002.
            if (!was_copy_from) {
				List<string> lista_memory = new List<string>();
				lista_memory.Add("pazienti");
                lista_memory.Add("nos_002");
				foreach (string t in lista_memory) {
                    foreach (var mcode in std_codes.Keys.ToList()) {
                        command.CommandText = @"UPDATE " + t + "_memory SET codice = '" + Esc(std_codes[mcode]) + "' WHERE codice = '" + Esc(mcode) + "' AND  '" + Esc(std_codes[mcode]) + "' NOT IN (SELECT codice FROM " + t + "_memory);";
                        if (await command.ExecuteNonQueryAsync() == 0) {
                            there_are_cloned_patient = true;
                            was_copy_from = false;
                            if (!id_after_clone.ContainsKey(std_codes[mcode]))
                                id_after_clone[std_codes[mcode]] = mcode;
                            LogInformation("Patients that could be cloned at the end of synchronize, patient code: " + std_codes[mcode] + " " + mcode + ", " +
                                std_codes[mcode] + " was already in " + t + "_memory ");
                            std_codes.Remove(mcode);
                        }
                    }
                }
                // Repoints agenda rows of the remaining renamed codes to their database codes,
                // stamped with last_sync.
                foreach (var p in std_codes) {
                    query = @"UPDATE agenda set codice = '" + Esc(p.Value) + "',  time_last = '" + last_sync + "' where codice = '" + Esc(p.Key) + "'";
                    command.CommandText = query;
                    _ = await command.ExecuteNonQueryAsync();
                }
            }

            // Clears the 'pazienti' deletion records of every code about to be stored, so a
            // returning patient is no longer listed as deleted.
            if (id_partners.Count > 0) {
                command.CommandText = "DELETE FROM delstory  WHERE tabella = 'pazienti' and codice IN (" +
                    string.Join(",", from string code in id_partners.Keys select "'" + Esc(code) + "'") + ")";
                _ = await command.ExecuteNonQueryAsync();
            }
            // i is reset to -1 after a unique violation on the fast path, which restarts the loop
            // at the first table on the staged path.
            for (int i = 0; i < alltables.Length; i++) {
                string t = alltables[i];
                // famiglie is handled by the else branch further down, in both modes.
                if (t != "famiglie") {
                    if (was_copy_from) {
                        // Tables the partner did not send are skipped on the fast path.
                        if (!b.Data.ContainsKey(t))
                            continue;

                        // Rimuovo i paziente dalla tabella APP_QUEUE
                        if (whoami() != "GrpcServiceNewRRS" && t == "app_queue") {
                            // app_queue stores the code hex-encoded in patient_id through
                            // StringExtensions.StringToHex. Existing queue rows of the received
                            // patients are deleted before their new rows are copied in. This is
                            // skipped when whoami() returns "GrpcServiceNewRRS".
                            string patient_ids = string.Join(",", from s in id_partners select $"'{StringExtensions.StringToHex(s.Key)}'");
                            command.CommandText = $"DELETE FROM APP_QUEUE WHERE patient_id IN ({patient_ids});";
                            _ = await command.ExecuteNonQueryAsync();
                        }


                        // A fresh savepoint before each direct COPY lets one failing table be
                        // undone without losing the tables already copied. SQLSTATE 23505 is a
                        // unique violation, meaning a row already exists. The pass then restarts
                        // on the staged path, which merges instead of inserting. Any other
                        // database error is rethrown to the outer catch.
                        try {
                            query = @"COPY " + t + "(" + millewin.get_DDL_Columns(t) + ") from  STDin BINARY";
                            command.CommandText = query;
                            tran?.Save("copy_from");
                            using (var writer = await connection.BeginRawBinaryCopyAsync(query))
                                writer.Write(b.Data[t].ToByteArray());
                        } catch (NpgsqlException pe) {
                            if (pe.Message.Contains("23505:")) {
                                LogInformation($"{ pe.Message}");
                                if (tran != null) {
                                    // back to before the failed copy: the earlier work and the _memory tables stay
                                    tran.Rollback("copy_from");
                                    were_fixed_patients = true;
                                }
                                // The restart happens with or without tran; only with a local
                                // transaction is the savepoint rolled back and were_fixed_patients
                                // set.
                                i = -1;
                                was_copy_from = false;
                                continue;
                            }
                            throw pe;
                        }

                        // On the fast path the patient staging tables served only the duplicate
                        // searches, so each is emptied once its real table has been copied.
                        if (t == "pazienti" || t == "nos_002") {
                            command.CommandText = $"truncate table {t}_memory;";
                            _ = await command.ExecuteNonQueryAsync();
                            command.CommandText = "";
                        }

                    } else {
                        // app_queue is merged only when SyncPrescriptionsEnabled equals "yes" in
                        // any letter case, and that parameter must be present whenever app_queue
                        // reaches this point.
                        if (t == "app_queue" && b.Parameters["SyncPrescriptionsEnabled"].ToLower() != "yes")
                            continue;
                        string t_ddl = millewin.get_DDL_Columns(t);
                        // Builds the select list for the final INSERT: "codice,nome,data_upd"
                        // becomes "m.codice,m.nome,m.data_upd".
                        string t_ddl_with_m = t_ddl.Replace(",", ",m.");
                        t_ddl_with_m = "m." + t_ddl_with_m;
                        // The table's key columns drive every join between staged and real rows;
                        // key[0] is the column tested for NULL in the anti-joins.
                        string[] key = millewin.get_Table_Keys(t);
                        string[] columns = t_ddl.Split(new char[] { ',' });

                        // After a restart from the fast path, both patient staging tables are
                        // reloaded from b.Data because the direct copy emptied them. merge_codes
                        // and std_codes are always empty on that route, so the raw payload needs
                        // no renaming.
                        if (were_fixed_patients && t == "pazienti") {
                            List<string> lista_memory = new List<string>();
                            lista_memory.Add("pazienti");
                            lista_memory.Add("nos_002");
                            foreach (var t1 in lista_memory) {
                                query = millewin.get_DDL_PostgresTemporary(t1);
                                command.CommandText = query;
                                _ = await command.ExecuteNonQueryAsync();
                                query = @"COPY " + t1 + "_memory(" + millewin.get_DDL_Columns(t1) + ") from  STDin BINARY";
                                command.CommandText = query;
                                using (var writer = await connection.BeginRawBinaryCopyAsync(query))
                                    writer.Write(b.Data[t1].ToByteArray());
                                command.CommandText = $"ANALYZE {t1}_memory;";
                                _ = await command.ExecuteNonQueryAsync();
                            }
                        } else if (were_fixed_patients || (t != "nos_002" && t != "pazienti")) {
                            command.CommandText = millewin.get_DDL_PostgresTemporary(t);
                            _ = await command.ExecuteNonQueryAsync();
                            if (!b.Data.ContainsKey(t))
                                continue;
                            query = @"COPY " + t + "_memory(" + millewin.get_DDL_Columns(t) + ") from STDin BINARY";
                            command.CommandText = query;
                            using (var writer = await connection.BeginRawBinaryCopyAsync(query))
                                writer.Write(b.Data[t].ToByteArray());
                            command.CommandText = $"ANALYZE {t}_memory;";
                            _ = await command.ExecuteNonQueryAsync();

                            // When codice appears in the column list but not in the primary key,
                            // an index on the staging codice supports the per-code updates below.
                            // Rows of rejected patients are then purged. The Contains test is a
                            // substring match on the column list.
                            if (t_ddl.Contains("codice"))
                            {
                                if (!millewin.CeckColumnInPrimaryKeys(t, "codice"))
                                {
                                    command.CommandText = $"DROP INDEX IF EXISTS index_{t}_memory_on_codice; CREATE INDEX index_{t}_memory_on_codice ON {t}_memory (codice);";
                                    command.ExecuteNonQuery();
                                }

                                if (listCodePatEliminati.Count > 0)
                                {
                                    command.CommandText = $"DELETE FROM {t}_memory WHERE codice IN ({ string.Join(",", from string code in listCodePatEliminati select $"'{Esc(code)}'") });";
                                    _ = await command.ExecuteNonQueryAsync();
                                }
                            }
                            else if (t == "app_queue" && listCodePatEliminati.Count > 0)
                            {
                                command.CommandText = $"DELETE FROM {t}_memory WHERE patient_id " +
                                                      $@"IN ({ string.Join(",", from string code in listCodePatEliminati select $"'{StringExtensions.StringToHex(code)}'") });";
                                _ = await command.ExecuteNonQueryAsync();
                            }

                            // Applies each in-batch duplicate pair to this table's staged rows.
                            // Rows of the higher code end up under the surviving code, newer data
                            // wins where both have a row, and rows still under the higher code are
                            // deleted.
                            foreach (var p in merge_codes) {
                                //---------------------------------------------------------------------------------------
                                //-----------------PATIENTS HAVE OPPOSITE CODE    COPYING RIGHT INTO LEFT              ---
                                //---------------------------------------------------------------------------------------
                                if (t == "app_queue") {
                                    // For app_queue, patients are matched by hex-encoded
                                    // patient_id and recency comes from date_upd rather than
                                    // data_upd.
                                    query = $@"UPDATE {t}_memory as c SET patient_id = '{StringExtensions.StringToHex(p.Value)}'
                                                             where c.patient_id =  '{StringExtensions.StringToHex(p.Key)}' AND ( { string.Join(" AND ", from string key2 in key where key2 != null select $"c.{key2}") } )
                                                             IN ( SELECT ({ string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2}") }) FROM {t}_memory m LEFT JOIN {t}_memory c ON { string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2} = c.{key2}") }
                                                             AND   c.patient_id = '{StringExtensions.StringToHex(p.Value)}' WHERE c.patient_id is null AND m.patient_id = '{StringExtensions.StringToHex(p.Key)}' );";
                                    command.CommandText = query;
                                    _ = await command.ExecuteNonQueryAsync();

                                    query = $@"UPDATE {t}_memory as c SET {string.Join(",", from string key2 in columns where key2 != null && key2 != "patient_id" select $"{key2} = m.{key2}")} FROM (
                                                             SELECT {string.Join(",", from string key2 in columns where key2 != null && key2 != "patient_id" select key2 ?? "")} FROM {t}_memory
                                                             WHERE patient_id = '{StringExtensions.StringToHex(p.Key)}' ) AS m WHERE { string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2} = c.{key2}") } 
                                                             AND c.patient_id = '{StringExtensions.StringToHex(p.Value)}'
                                                             AND m.date_upd > c.date_upd;";
                                    command.CommandText = query;
                                    _ = await command.ExecuteNonQueryAsync();

                                    command.CommandText = $@"DELETE FROM {t}_memory WHERE patient_id =  '{StringExtensions.StringToHex(p.Key)}';";
                                    _ = await command.ExecuteNonQueryAsync();
                                } else {
                                    if (t_ddl.Contains("codice")) {
                                        //---------------------------------------------------------------------------------------
                                        //-----------------PATIENTS HAVE OPPOSITE CODE GET GOOD BROTHER           *or* REMOVE ---
                                        //---------------------------------------------------------------------------------------
                                        if (key.Length > 1 || t == "delstory") {
                                            query = $@"UPDATE {t}_memory as m SET codice = '{Esc(p.Value)}' WHERE ( { string.Join(" , ", from string key2 in key where key2 != null select $"m.{key2}") } ) IN 
                                                                  ( SELECT  { string.Join(" , ", from string key2 in key where key2 != null select $"m2.{key2}") }
                                                                    FROM {t}_memory m2
                                                                    LEFT JOIN {t}_memory c ON { string.Join(" AND ", from string key2 in key where key2 != null && key2 != "codice" select $"m2.{key2} = c.{key2}") } and c.codice = '{Esc(p.Value)}' 
                                                                    WHERE  c.codice is NULL and m2.codice ='{Esc(p.Key)}');";
                                            command.CommandText = query;
                                            _ = await command.ExecuteNonQueryAsync();
                                            // Renaming can leave delstory rows recording the
                                            // survivor merged into itself, with codice and
                                            // accorpato_su both equal to the survivor; those rows
                                            // are removed.
                                            if (t == "delstory") {
                                                command.CommandText = $@"DELETE FROM delstory_memory WHERE codice = '{Esc(p.Value)}' AND accorpato_su = '{Esc(p.Value)}'";
                                                _ = await command.ExecuteNonQueryAsync();
                                            }
                                            query = $@"UPDATE {t}_memory as c SET {string.Join(",", from string key2 in columns where key2 != null && key2 != "codice" select $"{key2} = m.{key2}")} FROM 
                                                                    (SELECT  {string.Join(",", from string key2 in columns where key2 != null && key2 != "codice" select key2 ?? "")} FROM {t}_memory x WHERE 
                                                                    x.codice = '{Esc(p.Key)}' ) AS m 
                                                                    WHERE { string.Join(" AND ", from string key2 in key where key2 != null && key2 != "codice" select $"m.{key2} = c.{key2}") } and c.codice = '{Esc(p.Value)}' and m.data_upd > c.data_upd;";
                                        } else {
                                            // Single-column key: the survivor's row is overwritten
                                            // by the duplicate's when the duplicate is newer, and
                                            // the duplicate's row is deleted next either way.
                                            query = $@"UPDATE {t}_memory as c SET {string.Join(",", from string key2 in columns where key2 != null && key2 != "codice" select $"{key2} = m.{key2}")} FROM 
                                                                     (SELECT  {string.Join(",", from string key2 in columns where key2 != null && key2 != "codice" select key2 ?? "")} FROM {t}_memory x 
                                                                     WHERE x.codice = '{Esc(p.Key)}' ) AS m WHERE c.codice = '{Esc(p.Value)}' and m.data_upd > c.data_upd;";
                                        }

                                        command.CommandText = query;
                                        _ = await command.ExecuteNonQueryAsync();
                                    }
                                    // Deletes whatever is still staged under the duplicate code.
                                    command.CommandText = $@"delete from {t}_memory where codice =  '{Esc(p.Key)}';";
                                    _ = await command.ExecuteNonQueryAsync();
                                }
                            }

                            // Replays the deletions collected for this table while delstory rows
                            // were applied, so a row just deleted from the real table for a
                            // surviving code is not re-inserted from staging.
                            if (id_before_clone.ContainsKey(t)) {
                                command.CommandText = id_before_clone[t];
                                _ = await command.ExecuteNonQueryAsync();
                            }

                            // Same renaming for database duplicates. Staged rows of each std_codes
                            // key move to the database code, newer data wins on collisions, and
                            // leftovers under the staged code are deleted.
                            foreach (var mcode in std_codes.Keys) {
                                if (t == "app_queue") {
                                    query = $@"UPDATE {t}_memory as c SET patient_id = '{StringExtensions.StringToHex(std_codes[mcode])}'
                                                             where c.patient_id = '{StringExtensions.StringToHex(mcode)}' AND ( { string.Join(" AND ", from string key2 in key where key2 != null select $"c.{key2}") } )
                                                             IN ( SELECT ({ string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2}") }) FROM {t}_memory m LEFT JOIN {t}_memory c ON { string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2} = c.{key2}") }
                                                             AND   c.patient_id ='{StringExtensions.StringToHex(std_codes[mcode])}' WHERE c.patient_id is null AND m.patient_id ='{StringExtensions.StringToHex(mcode)}');";
                                    command.CommandText = query;
                                    _ = await command.ExecuteNonQueryAsync();

                                    query = $@"UPDATE {t}_memory as c SET {string.Join(",", from string key2 in columns where key2 != null && key2 != "patient_id" select $"{key2} = m.{key2}")} FROM (
                                                             SELECT {string.Join(",", from string key2 in columns where key2 != null && key2 != "patient_id" select key2 ?? "")} FROM {t}_memory
                                                             WHERE patient_id = '{StringExtensions.StringToHex(mcode)}' ) AS m WHERE { string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2} = c.{key2}") } 
                                                             AND c.patient_id = '{StringExtensions.StringToHex(std_codes[mcode])}' 
                                                             AND m.date_upd > c.date_upd;";
                                    command.CommandText = query;
                                    _ = await command.ExecuteNonQueryAsync();

                                    command.CommandText = $@"DELETE FROM {t}_memory WHERE patient_id =  '{StringExtensions.StringToHex(mcode)}';";
                                    _ = await command.ExecuteNonQueryAsync();
                                } else if (t_ddl.Contains("codice")) {
                                    if (key.Length > 1 || t == "delstory") {
                                        query = $@"UPDATE {t}_memory as c SET codice = '{Esc(std_codes[mcode])}' WHERE  ( { string.Join(" , ", from string key2 in key where key2 != null select $"c.{key2}") } ) IN 
                                                                  ( SELECT { string.Join(" , ", from string key2 in key where key2 != null select $"m.{key2}") }
                                                                    FROM {t}_memory m LEFT JOIN {t}_memory c ON { string.Join(" AND ", from string key2 in key where key2 != null && key2 != "codice" select $"m.{key2} = c.{key2}") } and c.codice = '{Esc(std_codes[mcode])}'
                                                                    WHERE  c.codice is NULL and m.codice ='{Esc(mcode)}');";
                                        command.CommandText = query;
                                        _ = await command.ExecuteNonQueryAsync();
                                        query = $@"UPDATE {t}_memory as c SET {string.Join(",", from string key2 in columns where key2 != null && key2 != "codice" select $"{key2} = m.{key2}")} FROM 
                                                                (SELECT  {string.Join(",", from string key2 in columns where key2 != null && key2 != "codice" select key2 ?? "")} FROM {t}_memory x WHERE x.codice = '{Esc(mcode)}' ) AS m 
                                                                 WHERE { string.Join(" AND ", from string key2 in key where key2 != null && key2 != "codice" select $"m.{key2} = c.{key2}") } and c.codice = '{Esc(std_codes[mcode])}' and m.data_upd > c.data_upd;";
                                    } else {
                                        query = $@"UPDATE {t}_memory as c SET codice = '{Esc(std_codes[mcode])}' where  ( { string.Join(" , ", from string key2 in key where key2 != null select $"c.{key2}") } ) IN 
                                                                  ( SELECT { string.Join(" , ", from string key2 in key where key2 != null select $"m.{key2}") }
                                                                    FROM {t}_memory m LEFT JOIN {t}_memory c ON { string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2} = c.{key2}") } AND c.codice = '{Esc(std_codes[mcode])}'
                                                                    WHERE  c.codice is NULL and m.codice ='{Esc(mcode)}');";
                                        command.CommandText = query;
                                        _ = await command.ExecuteNonQueryAsync();
                                        query = $@"UPDATE {t}_memory as c SET {string.Join(",", from string key2 in columns where key2 != null && key2 != "codice" select $"{key2} = m.{key2}")} FROM 
                                                                (SELECT  {string.Join(",", from string key2 in columns where key2 != null && key2 != "codice" select key2 ?? "")} FROM {t}_memory x WHERE x.codice = '{Esc(mcode)}' ) AS m 
                                                                 WHERE c.codice = '{Esc(std_codes[mcode])}' and m.data_upd > c.data_upd;";
                                    }
                                    command.CommandText = query;
                                    _ = await command.ExecuteNonQueryAsync();
                                    // As in the in-batch merge, self-referencing delstory rows for
                                    // the database code left by the rename are removed.
                                    if (t == "delstory") {
                                        command.CommandText = $@"DELETE FROM delstory_memory WHERE codice = '{Esc(std_codes[mcode])}' AND accorpato_su = '{Esc(std_codes[mcode])}'";
                                        _ = await command.ExecuteNonQueryAsync();
                                    }
                                    command.CommandText = $@"DELETE FROM {t}_memory WHERE codice = '{Esc(mcode)}';";
                                    _ = await command.ExecuteNonQueryAsync();
                                }
                            }
                        }

                        // Every staged row is stamped with last_sync before the merge, so updated
                        // and inserted rows carry the same time_last.
                        query = @"update " + t + "_memory set time_last = '" + last_sync + "'";
                        command.CommandText = query;
                        _ = await command.ExecuteNonQueryAsync();

                        // Staged rows with no real row under the same key cancel any recorded
                        // deletion of that row. Single-key tables match delstory.codice; composite
                        // ones match the first two key columns against codice and riga_id. E.g. a
                        // staged row (10, 'R5') absent from the real table removes delstory rows
                        // with tabella t, codice 10 and riga_id R5.
                        if (t != "app_queue" && t != "delstory") {
                            string del_key;
                            if( key.Count() == 1) {
                                del_key = "codice";
                            } else {
                                del_key = "codice, riga_id";
                            }
                            query = $@"delete from delstory where tabella = '{t}' and ({del_key}) in (select {string.Join(",", from string key2 in key.Take(2) where key2 != null select $"m.{key2}")}  from {t}_memory m left join {t} as c on { string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2} = c.{key2}") } WHERE c.{key[0]} IS NULL)";
                            command.CommandText = query;
                            _ = await command.ExecuteNonQueryAsync();
                        }

                        // app_queue real rows are overwritten by staged rows with the same key
                        // only when the staged date_upd is later.
                        if (t == "app_queue" && b.Parameters["SyncPrescriptionsEnabled"].ToLower() == "yes") {
                            query = $@"UPDATE {t} AS c SET {string.Join(",", from string key2 in columns select $"{key2} = m.{key2}")} FROM (SELECT {t_ddl} FROM {t}_memory) AS m 
                                         WHERE { string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2} = c.{key2}") } AND m.date_upd > c.date_upd;";
                            command.CommandText = query;
                            _ = await command.ExecuteNonQueryAsync();
                        } else {
                            //--------------------------------------------------------
                            //-----------OVERWRITE COLUMNS, note insensitive ----------
                            //--------------------------------------------------------
                            if (t == "nos_002") {
                                // For nos_002 the eight address and contact columns are filled
                                // where NULL in the real table from staging, then where NULL in
                                // staging from the real table. This stops the newer-wins overwrite
                                // below from blanking a value only one side has. E.g. the real row
                                // has an email and the newer staged row has none: staging takes
                                // the email and the overwrite keeps it.
                                string[] aux_key = new string[] { "pa_ind", "pa_cit", "pa_cit_codice", "pa_cap", "pa_pro", "email", "tel_cell", "pa_tel" };
                                string aux_cond = "pa_ind, pa_cit, pa_cit_codice, pa_cap, pa_pro, email, tel_cell, pa_tel, codice";
                                query = $@"UPDATE {t} as c SET {string.Join(",", from string key2 in aux_key select $"{key2} = (CASE WHEN c.{key2} is NULL THEN m.{key2}  else c.{key2} end )")} FROM 
                                            (SELECT {aux_cond} FROM {t}_memory) AS m WHERE { string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2} = c.{key2}") };";
                                command.CommandText = query;
                                _ = await command.ExecuteNonQueryAsync();

                                query = $@"UPDATE {t}_memory as c SET {string.Join(",", from string key2 in aux_key select $"{key2} = (CASE WHEN c.{key2} is NULL THEN m.{key2}  else c.{key2} end )")} FROM 
                                             (SELECT {aux_cond} FROM {t}) AS m WHERE { string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2} = c.{key2}") };";
                                command.CommandText = query;
                                _ = await command.ExecuteNonQueryAsync();
                            }

                            else if (t == "delstory") {
                                // Staged delstory rows are buffered first because further
                                // statements run on the same connection for each row, which cannot
                                // happen while a reader is open.
                                List<Dictionary<string, string>> call_accorpa = new List<Dictionary<string, string>>();
                                command.CommandText = $"select tabella, codice, riga_id as rowid, coalesce(accorpato_su,'') as accorpato_su, userid  from delstory_memory;";

                                using (rdr = await command.ExecuteReaderAsync() ) {
                                    while (await rdr.ReadAsync()) {
                                        call_accorpa.Add(new Dictionary<string, string> { { "tabella", rdr.GetString(0) }, { "codice", rdr.GetString(1) },
                                                                                          { "rowid", rdr.GetString(2) } , { "accorpato_su", rdr.GetString(3) },
                                                                                          { "userid", rdr.GetString(4) }
                                        });
                                    }
                                    await rdr.CloseAsync();
                                }

                                foreach (var l in call_accorpa) {
                                    // accorpa_pb: in seven cart tables, this patient's rows whose
                                    // pb_code equals rowid are repointed to accorpato_su, with
                                    // data_upd and time_last set to current Europe/Rome local
                                    // time.
                                    if (l["tabella"] == "accorpa_pb") {
                                        command.CommandText = $@"UPDATE cart_terap    SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';
                                                     UPDATE cart_accert   SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';
                                                     UPDATE cart_certif   SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';       
                                                     UPDATE cart_riabil   SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';     
                                                     UPDATE cart_consig   SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';
                                                     UPDATE cart_descriz  SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';
                                                     UPDATE cart_problemi SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';";
                                        _ = await command.ExecuteNonQueryAsync();
                                        // When the patient is a duplicate folded into a survivor,
                                        // the same repointing is applied to whichever of those
                                        // staging tables checkTableExists reports. The first
                                        // present table starts the batch and the others append to
                                        // it; the batch runs only when at least one exists.
                                        if (merge_codes.ContainsKey(l["codice"])) {
                                            command.CommandText = "";
                                            if (Tools.checkTableExists(connection, "cart_terap_memory"))
                                                command.CommandText = $@"UPDATE cart_terap_memory    SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now() WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';";
                                            if (Tools.checkTableExists(connection, "cart_accert_memory"))
                                                command.CommandText += $@"UPDATE cart_accert_memory   SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';";
                                            if (Tools.checkTableExists(connection, "cart_certif_memory"))
                                                command.CommandText += $@"UPDATE cart_certif_memory   SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';";
                                            if (Tools.checkTableExists(connection, "cart_riabil_memory"))
                                                command.CommandText += $@"UPDATE cart_riabil_memory   SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';";
                                            if (Tools.checkTableExists(connection, "cart_consig_memory"))
                                                command.CommandText += $@"UPDATE cart_consig_memory   SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';";
                                            if (Tools.checkTableExists(connection, "cart_descriz_memory"))
                                                command.CommandText += $@"UPDATE cart_descriz_memory  SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';";
                                            if (Tools.checkTableExists(connection, "cart_problemi_memory"))
                                                command.CommandText += $@"UPDATE cart_problemi_memory SET pb_code = '{Esc(l["accorpato_su"])}', data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = '{Esc(l["codice"])}' AND pb_code = '{Esc(l["rowid"])}';";

                                            if(!String.IsNullOrWhiteSpace(command.CommandText))
                                                _ = await command.ExecuteNonQueryAsync();

                                        }
                                    }
                                    else if(l["tabella"] != "accorpa_pazienti"){
                                        if (!alltables.Contains(l["tabella"])) {
                                            LogDebug($"Received_patients: table {l["tabella"]} is not a synchronized table, row skipped");
                                            continue;
                                        }
                                        string[] del_keys = millewin.get_Table_Keys(l["tabella"]);
                                        if (del_keys.Length >= 2) {
                                            command.CommandText = $@"DELETE FROM {l["tabella"]} t WHERE {del_keys[0]} = @codice AND {del_keys[1]} = @rowid";
                                            command.Parameters.Clear();
                                            command.Parameters.AddWithValue("@codice", l["codice"]);
                                            command.Parameters.AddWithValue("@rowid", l["rowid"]);
                                        } else {
                                            command.CommandText = $@"DELETE FROM {l["tabella"]} t WHERE {del_keys[0]} = @codice";
                                            command.Parameters.Clear();
                                            command.Parameters.AddWithValue("@codice", l["codice"]);
                                        }
                                        // Deleting no rows is only logged and is not an error.
                                        if (await command.ExecuteNonQueryAsync() == 0) {
                                            LogDebug($"Received_patients: No rows deleted for table {l["tabella"]} with codice='{l["codice"]}' and rowid='{l["rowid"]}'");
                                        }
                                        // When the deleted row belongs to a surviving in-batch
                                        // code, the same delete is queued for that table's staging
                                        // table and replayed when the table is staged. E.g. a
                                        // delstory row for table x, codice 10, rowid R5 with
                                        // merge_codes {20→10} appends a delete of code 10, row R5
                                        // from x_memory.
                                        if (merge_codes.ContainsValue(l["codice"])) {
                                            if (!id_before_clone.ContainsKey(l["tabella"]))
                                                id_before_clone[l["tabella"]] = "";
                                            aux_string = $"delete from {l["tabella"]}_memory t where  {del_keys[0]} = '{Esc(l["codice"])}'";
                                            if (del_keys.Length >= 2)
                                                aux_string += $" and {del_keys[1]} = '{Esc(l["rowid"])}';";
                                            else
                                                aux_string += $";";
                                            id_before_clone[l["tabella"]] += aux_string;
                                        }

                                    }
                                }
                            }

                            // General merge: every column of a real row is overwritten from the
                            // staged row with the same key when the staged data_upd is later. Rows
                            // with equal or NULL dates stay as they are.
                            query = $@"UPDATE {t} as c SET {string.Join(",", from string key2 in columns select $"{key2} = m.{key2}")} FROM (SELECT {t_ddl} FROM {t}_memory) AS m 
                                         WHERE { string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2} = c.{key2}") } AND m.data_upd > c.data_upd;";
                            command.CommandText = query;
                            _ = await command.ExecuteNonQueryAsync();
                        }
                        // cart_righe_impegnative rows are inserted only when their parent
                        // cart_impegnative row (same codice, rowid equal to rowid_imp) exists in
                        // the real table. The others are discarded with the staging truncate.
                        if (t == "cart_righe_impegnative") {
                            query = $@"INSERT INTO {t} ({t_ddl}) ( SELECT {t_ddl_with_m} FROM {t}_memory m LEFT JOIN {t} c ON { string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2} = c.{key2}") } WHERE c.{key[0]} IS NULL
                                      AND   ( EXISTS (
                                                        SELECT
                                                            o.codice
                                                        FROM
                                                           cart_impegnative o
                                                        WHERE
                                                            o.codice = m.codice and o.rowid = m.rowid_imp
                                            ) ) );";
                        }

                        else {
                            // Inserts staged rows that have no real row with the same key, using
                            // an anti-join on the key tested on key[0].
                            query = $@"INSERT INTO {t} ({t_ddl}) ( SELECT {t_ddl_with_m} FROM {t}_memory m LEFT JOIN {t} c ON { string.Join(" AND ", from string key2 in key where key2 != null select $"m.{key2} = c.{key2}") } WHERE c.{key[0]} IS NULL );";
                        }

                        command.CommandText = query;
                        _ = await command.ExecuteNonQueryAsync();
                        // Staging is emptied after each table, so no staged rows remain for later
                        // statements.
                        command.CommandText = $@"TRUNCATE TABLE {t}_memory";
                        _ = await command.ExecuteNonQueryAsync();
                    }
                } else {
                    // famiglie is staged in both modes, without a b.Data check, and stamped with
                    // last_sync. Family heads of folded duplicates are then repointed to their
                    // survivors, and heads of database duplicates to the database codes.
                    query = millewin.get_DDL_PostgresTemporary(t);
                    command.CommandText = query;
                    _ = await command.ExecuteNonQueryAsync();
                    query = @"COPY " + t + "_memory(" + millewin.get_DDL_Columns(t) + ") from  STDin BINARY";
                    command.CommandText = query;
                    using (var writer = await connection.BeginRawBinaryCopyAsync(query))
                        writer.Write(b.Data[t].ToByteArray());
                    command.CommandText = $"ANALYZE {t}_memory;";
                    _ = await command.ExecuteNonQueryAsync();
                    command.CommandText = @"update " + t + "_memory set time_last = '" + last_sync + "'";
                    _ = await command.ExecuteNonQueryAsync();

                    foreach (var p in merge_codes) {
                        query = "UPDATE famiglie_memory set code_capo = '" + Esc(p.Value) + "' where code_capo = '" + Esc(p.Key) + "'";
                        command.CommandText = query;
                        _ = await command.ExecuteNonQueryAsync();
                        LogDebug("Code_capo in famiglie update for duplicated patient in memory: " + query);
                    }
                    foreach (var mcode in std_codes.Keys) {
                        query = "UPDATE famiglie_memory set code_capo = '" + Esc(std_codes[mcode]) + "' where code_capo = '" + Esc(mcode) + "'";
                        command.CommandText = query;
                        _ = await command.ExecuteNonQueryAsync();
                        LogDebug("Code_capo in famiglie update for duplicated patient between database: " + query);
                    }

                    // The RIGHT JOIN yields one row per staged nos_002 patient, with empty family
                    // data when its cod_fam has no staged family. Rows are buffered because each
                    // needs further queries on the same connection.
                    query = "SELECT COALESCE(n.cod_fam,''), COALESCE(f.code_capo,''), n.codice, COALESCE(f.data_upd, '1800-01-01'), COALESCE(f.userid, '' ) FROM famiglie_memory f RIGHT JOIN nos_002_memory n ON f.cod_fam = n.cod_fam;";
                    command.CommandText = query;
                    List<List<string>> famiglie_rows = new List<List<string>>();
                    using (rdr = await command.ExecuteReaderAsync()) {
                        while (await rdr.ReadAsync()) {
                            famiglie_rows.Add(new List<string> { rdr.GetString(0), rdr.GetString(1), rdr.GetString(2),
                                                                 rdr.GetDateTime(3).ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
                                                                 rdr.GetString(4) });
                        }
                        await rdr.CloseAsync();
                    }

                    // Per patient with a family code there are three cases. If the family is not
                    // staged (empty code_capo), it is inserted with this patient as head when
                    // absent from famiglie, or updated when newer; the coalesced data_upd is then
                    // 1800-01-01. If this patient is the staged head, an absent family is inserted
                    // unless a family member has the matching cart_virtual row; otherwise it is
                    // updated when newer. If another patient is head and the family is absent, it
                    // is inserted with this patient as head, userid 'NEWRRS' and data_upd
                    // 1900-01-01.
                    foreach (var row in famiglie_rows) {
                        string cod_fam = row[0];
                        string code_capo = row[1];
                        string codice = row[2];
                        string data_upd = row[3];
                        string userid = row[4];
                        if (cod_fam == "")
                            continue;
                        query = "select cod_fam from famiglie where cod_fam = '" + Esc(cod_fam) + "';";
                        command.CommandText = query;
                        using (rdr = await command.ExecuteReaderAsync()) {
                            await rdr.ReadAsync();
                            if (code_capo == "") {
                                if (!rdr.HasRows)
                                    query = $"insert into famiglie( cod_fam, code_capo, userid, data_upd, time_last ) values ( '{Esc(cod_fam)}' , '{Esc(codice)}', '{Esc(userid)}', '{Esc(data_upd)}', now()::timestamptz AT TIME ZONE 'Europe/Rome' );";
                                else
                                    query = $"UPDATE famiglie as f SET  userid = '{Esc(userid)}', data_upd = '{Esc(data_upd)}', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE f.cod_fam = '{Esc(cod_fam)}' and '{Esc(data_upd)}' > f.data_upd;";
                                await rdr.CloseAsync();
                                command.CommandText = query;
                                _ = await command.ExecuteNonQueryAsync();
                            } else if (code_capo == codice) {
                                if (!rdr.HasRows) {
                                    await rdr.CloseAsync();
                                    query = "select  c.codice from cart_virtual c,nos_002 n  where c.item_id = 'CPOFMGL' and  c.virtual_id = 'sys_option' and c.virtual_sub_id = 'sys' and n.codice = c.codice and n.cod_fam = '" + Esc(cod_fam) + "';;";
                                    command.CommandText = query;
                                    NpgsqlDataReader rdr_capo = await command.ExecuteReaderAsync();
                                    rdr_capo.Read();
                                    // When such a cart_virtual row exists, query still holds the
                                    // SELECT on famiglie, so the statement executed next only
                                    // reads famiglie again.
                                    if (!rdr_capo.HasRows)
                                        query = $"insert into famiglie( cod_fam, code_capo, userid, data_upd, time_last ) values ( '{Esc(cod_fam)}' , '{Esc(codice)}', '{Esc(userid)}', '{Esc(data_upd)}', now()::timestamptz AT TIME ZONE 'Europe/Rome' );";
                                    rdr_capo.Close();
                                } else {
                                    query = $"UPDATE famiglie as f SET  userid = '{Esc(userid)}', data_upd = '{Esc(data_upd)}', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE f.cod_fam = '{Esc(cod_fam)}' and '{Esc(data_upd)}' > f.data_upd;";
                                }
                                await rdr.CloseAsync();
                                command.CommandText = query;
                                _ = await command.ExecuteNonQueryAsync();
                            } else if (!rdr.HasRows) {
                                await rdr.CloseAsync();
                                query = $"insert into famiglie( cod_fam, code_capo, userid, data_upd, time_last ) values ( '{Esc(cod_fam)}' , '{Esc(codice)}','NEWRRS', '1900-01-01', now()::timestamptz AT TIME ZONE 'Europe/Rome' )";
                                command.CommandText = query;
                                _ = await command.ExecuteNonQueryAsync();
                            }
                            await rdr.CloseAsync();
                        }
                    }
                    // Clears the family staging rows once all families have been handled.
                    command.CommandText = "truncate table famiglie_memory";
                    _ = await command.ExecuteNonQueryAsync();
                }
            }

            // Skipped when NoToken is set. The INSERT adds a gettoni row unless the code is
            // recorded in delstory as merged away (accorpa_pazienti) and is not a patient with
            // pa_medi '0000008'. The statement is prepared once and re-executed with new values
            // for each code.
            if (!b.Parameters.ContainsKey("NoToken")) {
                query = @"INSERT INTO gettoni ( gettone_id, origine, tipo, info_id, time_rilascio ) SELECT @gettoneid, @origine, @tipo, @info_id, @time_rilascio  WHERE 
                                                 NOT ( EXISTS( SELECT 1 FROM delstory WHERE codice = @info_id and tabella = 'accorpa_pazienti') 
                                                 AND NOT EXISTS( SELECT 1 FROM pazienti p JOIN nos_002 n ON p.codice =n.codice WHERE pa_medi = '0000008' AND p.codice = @info_id) );";
                command.CommandText = query;
                command.Parameters.Add("@gettoneid", NpgsqlTypes.NpgsqlDbType.Varchar);
                command.Parameters.Add("@origine", NpgsqlTypes.NpgsqlDbType.Varchar);
                command.Parameters.Add("@tipo", NpgsqlTypes.NpgsqlDbType.Varchar);
                command.Parameters.Add("@info_id", NpgsqlTypes.NpgsqlDbType.Varchar);
                command.Parameters.Add("@time_rilascio", NpgsqlTypes.NpgsqlDbType.Timestamp);
                command.Prepare();

                // Each id_partners code that is not a key of merge_codes or std_codes gets a new
                // ShortGuid token, origine "R", tipo "2" and last_sync as release time. The token
                // is returned in return_value.Codes even when the guarded INSERT adds no row.
                foreach (string code in id_partners.Keys) {
                    if (!merge_codes.ContainsKey(code) && !std_codes.ContainsKey(code)) {
                        var ShortId = ShortGuid.NewGuid();
                        command.Parameters["@gettoneid"].Value = ShortId.ToString();
                        command.Parameters["@origine"].Value = "R";
                        command.Parameters["@tipo"].Value = "2";
                        command.Parameters["@info_id"].Value = code;
                        command.Parameters["@time_rilascio"].Value = DateTime.Parse(last_sync);
                        return_value.Codes[code] = ShortId;
                        _ = await command.ExecuteNonQueryAsync();
                        continue;
                    }
                    LogDebug($"No token for duplicate patients merged: {code} ");
                }
                // Removes the prepared parameters so the plain-text statements below run with none
                // attached.
                command.Parameters.Clear();

                // Each database duplicate is returned as staged code mapped to database code and
                // recorded in delstory as an accorpa_pazienti row for pa_medi. A record with the
                // same codice, accorpato_su and userid only gets fresh data_upd and time_last.
                // Otherwise a new row with a ShortGuid ds_id and empty riga_id is inserted.
                foreach (string code in std_codes.Keys) {
                    return_value.Parameters[code] = std_codes[code];
                    LogInformation("received_patients return duplicated patients  " + return_value.Parameters[code] + " = " + code);
                    command.CommandText = $@"select del.ds_id from delstory del where del.tabella = 'accorpa_pazienti' and del.codice = '{Esc(code)}' and del.accorpato_su = '{Esc(std_codes[code])}' and del.userid =  '{Esc(pa_medi)}'";

                    rdr = await command.ExecuteReaderAsync();
                    await rdr.ReadAsync();
                    if (rdr.HasRows) {
                        string ds_id = rdr.GetString(0);
                        await rdr.CloseAsync();
                        command.CommandText = $"UPDATE delstory  set  data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome'  where ds_id = '{Esc(ds_id)}'";
                        _ = await command.ExecuteNonQueryAsync();
                        LogDebug($"Update accorpato_su by partners on delstory {command.CommandText}");
                    } else {
                        await rdr.CloseAsync();
                        ShortGuid ShortId = ShortGuid.NewGuid();
                        command.CommandText =
                    $@"insert into delstory( ds_id, riga_id, tabella, codice, userid, data_upd, time_last, accorpato_su ) values 
                                                 ( '{ShortId}' , '', 'accorpa_pazienti', '{Esc(code)}', '{Esc(pa_medi)}', now()::timestamptz AT TIME ZONE 'Europe/Rome', now()::timestamptz AT TIME ZONE 'Europe/Rome', '{Esc(std_codes[code])}' )";
                        _ = await command.ExecuteNonQueryAsync();
                        LogDebug($"Insert accorpato_su by partners on delstory {command.CommandText}");
                    }
                }

                foreach (string code in merge_codes.Keys) {
                    return_value.Parameters[code] = merge_codes[code];
                    LogInformation($"received_patients return duplicated patients merge on memory    '{return_value.Parameters[code]}' = '{code}'");

                    // If the in-batch survivor was itself renamed to a database code, the delstory
                    // record points to that database code, while the returned mapping still names
                    // the in-batch survivor. E.g. merge_codes {30→10} and std_codes {10→P3} record
                    // 30 merged into P3 but return 30 = 10.
                    var ds_id_target = merge_codes[code];
                    if (std_codes.ContainsKey(merge_codes[code]))
                        ds_id_target = std_codes[merge_codes[code]];

                    command.CommandText = $@"select del.ds_id from delstory del where del.tabella = 'accorpa_pazienti' and del.codice = '{Esc(code)}' and del.accorpato_su = '{Esc(ds_id_target)}' and del.userid =  '{Esc(pa_medi)}'";
                    rdr = await command.ExecuteReaderAsync();
                    await rdr.ReadAsync();
                    if (rdr.HasRows) {
                        string ds_id = rdr.GetString(0);
                        await rdr.CloseAsync();
                        command.CommandText = "UPDATE delstory  set  data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome'  where ds_id = '" + Esc(ds_id) + "'";
                        _ = await command.ExecuteNonQueryAsync();
                        LogDebug($"Update accorpato_su received patients memory on delstory {command.CommandText}");
                    } else {
                        await rdr.CloseAsync();
                        ShortGuid ShortId = ShortGuid.NewGuid();
                        command.CommandText =
                            $@"insert into delstory( ds_id, riga_id, tabella, codice, userid, data_upd, time_last, accorpato_su ) values 
                                                 ( '{ShortId}' , '', 'accorpa_pazienti', '{Esc(code)}', '{Esc(pa_medi)}', now()::timestamptz AT TIME ZONE 'Europe/Rome', now()::timestamptz AT TIME ZONE 'Europe/Rome', '{Esc(ds_id_target)}' )";
                        _ = await command.ExecuteNonQueryAsync();
                        LogDebug($"Insert accorpato_su received patients memory on delstory table: {command.CommandText}");
                    }
                }
            }

            // When clone pairs were found, their codes are sent with pa_medi and
            // filtered_selection to get_code_cloned_patients. Each pair it returns is passed, with
            // insert_del_story set, to fix_cloned_patients.
            if (there_are_cloned_patient) {
                NewRRS.Box sub = new NewRRS.Box();
                sub.Parameters["pa_medi"] = pa_medi;
                sub.Parameters["filtered_selection"] = "true";

                foreach (var pair in id_after_clone)
                    sub.Codes[pair.Key] = "";

                NewRRS.Box cloned = await get_code_cloned_patients(sub);

                if (cloned.Codes.Count > 0) {
                    LogDebug($"Now there are n° {cloned.Codes.Keys.Count} duplicated patients on the target database, so fix it!");

                    foreach (var p in cloned.Codes.Keys) {
                        // Before each call the work so far is committed and a new transaction
                        // opened, so each call sees committed data and a later failure rolls back
                        // only the open transaction. Without a local transaction nothing is
                        // committed here.
                        if (tran != null) {
                            await tran.CommitAsync();
                            tran.Dispose();
                            tran = connection.BeginTransaction();
                        }
                        var b1 = new NewRRS.Box();
                        b1.Parameters["insert_del_story"] = "true";
                        b1.Parameters["pa_medi"] = pa_medi;
                        b1.Codes[p] = cloned.Codes[p];
                        await fix_cloned_patients(b1);
                    }
                }
            }
            // write_id_sincro receives the request box and runs before the final commit.
            await write_id_sincro(b);
            if (tran != null)
                await tran.CommitAsync();

            // The counters reflect the maps after all removals above, so pairs reclassified as
            // clones are not counted.
            return_value.Parameters["CountDupPatOnMem"] = merge_codes.Count.ToString();
            return_value.Parameters["CountDupPatBetweenDB"] = std_codes.Count.ToString();
            // Reports which path ran, the elapsed time and the request and response sizes.
            LogInformation((!was_copy_from ? "Insert-Update" : "Copy From") + $"mode, Received_patients execution time: { DateTime.Now - start_time} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");
            alltables = null;
        }
        catch (Exception e)
        {
            // Logs the message, the last statement text and the stack. The rollback runs only when
            // tran exists and its connection is open; with tran null the comparison is false.
            // Every received code is then logged as failed and the exception is rethrown.
            LogMultiLineError("received_patients", e.Message, command?.CommandText, e.StackTrace.ToString() + e.Data?.ToString() + e.ToString());
            if (tran?.Connection.State == System.Data.ConnectionState.Open) {
                await tran?.RollbackAsync();
            }

            foreach (string code in b.Codes.Keys)
                LogError($"Error receiving patient: {code}");
            throw e;
        }
        // Reached only when no exception occurred; holds the tokens and the duplicate mappings.
        return return_value;
    }
}

using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using NewRRS;
using Google.Protobuf.Collections;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using IMVC_Doctor;
using static NewRRS.Settings;
using Google.Protobuf;
using CSharpVitamins;

public class Synchro
{
    private ILogger logger;
    private IView_Doctor view;

    public Synchro(ILogger _logger, IView_Doctor _view)
    {
        logger = _logger;
        view = _view;
    }

    public enum synchro_type
    {
        /// <summary>
        /// Synchronize first phase emit then receive pazienti modificati e poi ut_story modificate dall'altro
        /// </summary>
        FULL,
        /// <summary>
        /// Nessun token per ut_story, si rischia di non fare niente e il sistema si blocca.
        /// </summary>
        EMIT_NO_UT_STORY,
        /// <summary>
        /// Token per gettoni viene ignorato e va sempre in automatico , per gli altri dati types EMIT_ALL_WITH_GETTONI rispetto a FULL è identico me porta sempre in inoltro tutti.
        /// </summary>
        EMIT_ALL_WITH_GETTONI,
        /// <summary>
        /// Disabilita la sincronizzazione e colleziona solo i pazienti duplicati.
        /// </summary>
        SHOW_DUPLICATED_PATIENTS,
        SHOW_DUPLICATED_PATIENTS_ONLY_TARGET,
        SHOW_DUPLICATED_PATIENTS_ONLY_SOURCE,
        /// <summary>
        /// Disabilita la sincronizzazione e fissa i pazienti duplicati
        /// </summary>
        FIX_DUPLICATED_PATIENTS,
        FIX_DUPLICATED_PATIENTS_ONLY_TARGET,
        FIX_DUPLICATED_PATIENTS_ONLY_SOURCE,
        /// <summary>
        /// Emette i pazienti senza il controllo dei duplicati.
        /// </summary>
        EMIT_ALL_WITH_DUPLICATED,
        SQL_SCRIPT,
        SQL_QUERY,
        ANALYZE_PATIENTS,
        RRS_CONVERTER,
    };

    /// <summary>
    /// Process to fix at startup the pazienti that are duplicated . We send no token to the other for no synchroniz.
    /// </summary>
    /// <returns></returns>
    public async Task<long> Search_Duplicated_Patients(RRS local, string pa_medi, bool show=true, bool fix=false)
    {
        view.count_records(2);
        view.set_label_text(string.Empty);
        view.set_label_description("Ricerca duplicati in corso...");
        Box b = new Box();
        long count = 0L;
        if (fix)
        {
            b.Parameters["data_upd"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            b.Parameters["time_last"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            b.Parameters["time_accesso"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            b.Parameters["datalog"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            b.Parameters["datapass"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            b.Parameters["pa_medi"] = "0000008";
            b.Parameters["nomeuser"] = "DEVELOP";
            b.Parameters["cognomeuser"] = "Develop-Sylenor";
            b.Parameters["codice_regionale"] = "";
            b.Parameters["indirizzo"] = "";
            b.Parameters["citta"] = "Firenze";
            b.Parameters["ut_cf"] = "";
            b.Parameters["ut_usl"] = "";
            b.Parameters["distretto_usl"] = "";
            b.Parameters["nomepass"] = Settings.global.DEVELOP_NOMEPASS;
            b.Parameters["tipo_utente"] = "D";
            b.Parameters["mw_attivazione"] = "";
            b.Parameters["abilitazione"] = "";
            b.Parameters["parola"] = Settings.global.DEVELOP_PAROLA;
            await local.set_user_data(b);
        }
        view.next_record();

        // These two codes return 0 before any lookup. In fix mode the user record above has
        // already been written.
        if (pa_medi == "0000008" || pa_medi == "0000009")
        {
            return 0L;
        }

        logger.LogInformation("Doctor: " + pa_medi);
        Box return_value = new Box();
        Box return_value_lis_patients = new Box();
        b.Parameters["pa_medi"] = pa_medi;
        return_value = await local.get_code_cloned_patients(b);
        view.next_record();

        if (fix)
        {
            // Set locking request SYNCHRONIZE for MillewinDB.token
            Box bParam = new Box();
            bParam.Parameters["info_id"] = pa_medi;
            bParam.Parameters["tipo"] = "9";
            bParam.Parameters["minuti"] = Settings.global.MAX_SYNCHRO_TIMING_MINUTES.ToString();
            await local.delete_tokens(bParam);
            logger.LogDebug("Remove MillewinDB.token.SYNCHRONIZE  of the user that aren't valid anymore, userid: " + pa_medi);
            // The lock is keyed by pa_medi with tipo 9; nRecordsInsert "0" means another machine
            // holds it, and the method returns -1 without fixing.
            bParam.Codes[pa_medi] = "SYNCHRO-" + pa_medi + "-9";
            bParam.Parameters["tipo"] = "9";
            bParam.Parameters["origine"] = "E";
            bParam.Parameters["time_rilascio"] = DateTime.Now.ToString();
            Box return_value_locking_start = await local.insert_tokens(bParam);

            try
            {
                // If concurrent synchronization skip
                if (return_value_locking_start.Parameters.ContainsKey("nRecordsInsert") && return_value_locking_start.Parameters["nRecordsInsert"] == "0")
                {
                    logger.LogInformation("Concurrent synchronization, skip on this machine synchronization for userid: " + pa_medi);
                    return -1L;
                }

                view.count_records(return_value.Codes.Count);
                view.set_label_text("Pazienti duplicati:");
                view.set_label_description("Fix dei duplicati in corso...");
                foreach (var item in return_value.Codes)
                {
                    Box bM = new Box();
                    bM.Parameters["pa_medi"] = pa_medi;
                    // Each pair is fixed in its own call, with insert_del_story set.
                    bM.Parameters["insert_del_story"] = "true";
                    bM.Codes[item.Key] = item.Value;
                    await local.fix_cloned_patients(bM);
                    view.next_record();
                }

                // Remove locking request SYNCHRONIZE for MillewinDB.token                
                bParam.Parameters["info_id"] = pa_medi;
                bParam.Parameters["tipo"] = "9";
                // Without "minuti" the delete removes the lock whatever its age, not only stale
                // locks.
                bParam.Parameters.Remove("minuti");  // Remove minuti value because remove of SYNCHRONIZE token
                await local.delete_tokens(bParam);
                logger.LogDebug("Remove MillewinDB.token.SYNCHRONIZE for userid: " + pa_medi);
            }
            catch
            {
                // Remove of locking SYNCHRONIZE for MillewinDB.token
                bParam.Parameters.Clear();
                bParam.Parameters["info_id"] = pa_medi;
                bParam.Parameters["tipo"] = "9";
                await local.delete_tokens(bParam);
                logger.LogError("Search_Duplicated_Patients: while fixing cloned patients, error so now delete MillewinDB.token.SYNCHRONIZE for userid: " + pa_medi);
                throw;
            }
        }

        if (show && return_value.Codes.Keys.Count > 0)
        {
            // Then sort resulting record without dates
            return_value_lis_patients.Codes.Clear();
            // Both sides of every clone pair are added as keys, so a code shared by several pairs
            // is counted once. Example: A→B and C→B give A, B, C, so count is 3 against 2 pairs.
            foreach (var key in return_value.Codes.Keys.OrderBy(key => key))
            {
                return_value_lis_patients.Codes[return_value.Codes[key]] = "";
                return_value_lis_patients.Codes[key] = "";
            }

            count += return_value_lis_patients.Codes.Keys.Count;
            logger.LogInformation(string.Format("Duplicated patients for {0} n.° {1} cloned are: {2}", pa_medi, return_value_lis_patients.Codes.Keys.Count, return_value.Codes.Keys.Count));
            return_value_lis_patients.Parameters["CSV"] = "true";
            return_value_lis_patients.Parameters["orderby"] = "cognome, nome";
            return_value_lis_patients.Parameters["columns"] = "codice, cognome, nome, nascita, comune_di_nascita, codice_fiscale, pa_convenzione";
            return_value_lis_patients.Parameters["table"] = "pazienti";
            return_value = await local.emit_table(return_value_lis_patients);

            foreach (var key in return_value.Codes.Keys.OrderBy(key => key))
            {
                // Rows are logged sorted by code, with tabs turned into spaces.
                logger.LogInformation((return_value.Codes[key].Replace('\t', ' ')) ?? "");
            }
        }

        return count;
    }

    public async Task<String> Delete_Doctor(String pa_medi, RRS local)
    {
        Box b = new Box();
        b.Parameters["userid"] = pa_medi;
        await local.delete_doctor(b);
        return "";
    }

    /// <summary>
    /// L'unica differenza che ho riscontrato fra il doctor, ed il gestpaz riguarda il fatto che se l'utente è guest, è come se non
    /// lo vedessimo mai, ma nella sostanza emettiamo dei dati di cartelle delle gestpaz(se è un POR) in questo caso devono essere
    /// emessi i dati della delstory degli ut_story e le cartelle balorde che sono state illegittimamente cancellate
    /// </summary>
    /// <param name="pa_medi"></param>
    /// <param name="local"></param>
    /// <param name="remote"></param>
    /// <returns></returns>
    public async Task<String> Synchro_Guest_Doctor(String pa_medi, RRS local, RRS remote, synchro_type type = synchro_type.FULL, bool delete_patients = false)
    {
        view.set_view_name("Sincronizzazione CLOUD dei pazienti del medico ospite: " + pa_medi);

        // get time for token
        Box bParam = new Box();
        // The remote clock at the start gives the token time for both directions of the guest
        // exchange.
        Box return_now_time_syncro_start = await remote.now_ts(bParam);

        #region EMIT_PART1
        // load in local dataobject the change log of remote patients emitted
        MapField<string, string> patients_time_rilascio_emitted = await get_time_rilascio(type, "2", pa_medi, local, remote);
        string time_rilascio_emit = "1800-01-01 00:00:00-00:00";

        // ---------------FASE 0--------------------
        //
        MapField<string, string> return_time_rilascio_emit = await get_time_rilascio(type, "1", pa_medi, local, remote);
        logger.LogInformation("last time_last Doctor sending ( time_rilascio di " + pa_medi + " ultimo invio ): " + return_time_rilascio_emit["time_rilascio"]);
        time_rilascio_emit = return_time_rilascio_emit["time_rilascio"];

        // send patiends
        logger.LogInformation("Emit guest patients of " + pa_medi);
        // The guest emit uses the tipo 2 per-patient map from the receiving side's view and leaves
        // list_codes null, so changed rows are read from local.
        if (!(await updating_data(type, pa_medi, "pazienti", time_rilascio_emit, local, remote, Settings.global.TOTAL_CONCURRENT_PATIENTS_EMIT, DateTime.Now.ToString(), null, patients_time_rilascio_emitted)))
        {
            await insert_token(synchro_type.FULL, pa_medi, "1", return_now_time_syncro_start.Parameters["now_ts"], local, remote);
            if (type == synchro_type.FULL)
            {
                // ---------------FASE 1 Inverto i ruoli--------------------
                //
                logger.LogInformation("Receive guest patients of " + pa_medi);
                MapField<string, string> return_time_rilascio_receiver = await get_time_rilascio(type, "1", pa_medi, remote, local);
                logger.LogInformation("last time_last Doctor receiving ( time_rilascio di " + pa_medi + " ultima ricezione ): " + return_time_rilascio_receiver["time_rilascio"]);
                time_rilascio_emit = return_time_rilascio_emit["time_rilascio"];
                // The receive pulls back exactly the patients emitted earlier, by passing them as
                // list_codes, with NoDelStory on. The release time passed here does not select
                // which rows come back.
                if (!(await updating_data(type, pa_medi, "pazienti", time_rilascio_emit, remote, local, Settings.global.TOTAL_CONCURRENT_PATIENTS_EMIT, DateTime.Now.ToString(), patients_time_rilascio_emitted, null, true)))
                {
                    await insert_token(synchro_type.FULL, pa_medi, "1", return_now_time_syncro_start.Parameters["now_ts"], remote, local);
                }
                else
                {
                    // sono qui se ci sono stati errori
                    delete_patients = false;
                    type = synchro_type.EMIT_NO_UT_STORY;
                    logger.LogError("Synchro_Guest_Doctor: Receive patients with errors, not insert_token");
                }
            }
        }
        else
        {
            // sono qui se ci sono stati errori
            delete_patients = false;
            type = synchro_type.EMIT_NO_UT_STORY;
            logger.LogError("Synchro_Guest_Doctor: Emit patients with errors, not insert_token");
        }
        #endregion EMIT_PART1

        #region EMIT_PART2 Remove patient that now i own
        if (delete_patients)
        {
            // remove from pazienti, delstory and ut_emette the guest patients that now i own
            bParam.Parameters["time_rilascio"] = "1800-01-01 00:00:00-00:00"; // Remove ALL from delstory
            bParam.Parameters["pa_medi"] = pa_medi;
            bParam.Parameters["table"] = "pazienti";
            bParam.Parameters["SyncPrescriptionsEnabled"] = "No";
            Box return_rowid_of_records_to_remove = await local.get_rowid_of_records_changed(bParam);
            // The delete is asked to run in one transaction.
            return_rowid_of_records_to_remove.Parameters["BeginTransaction"] = "true";
            await local.delete_patients(return_rowid_of_records_to_remove);
        }
        else if (type == synchro_type.FULL)
        {
            // remove the emitted patients not changed in the last day and the guest doctor
            bParam.Parameters["pa_medi"] = pa_medi;
            bParam.Parameters["time_rilascio"] = DateTime.Now.AddDays(-1).ToString();
            bParam.Parameters["table"] = "pazienti";
            bParam.Parameters["SyncPrescriptionsEnabled"] = "No";
            Box return_rowid_of_records_changed = await local.get_rowid_of_records_changed(bParam);
            // Patients changed locally within the last day are kept. Only the remaining emitted
            // patients are deleted.
            foreach (var item in return_rowid_of_records_changed.Codes.Keys)
            {
                patients_time_rilascio_emitted.Remove(item);
            }
            if (patients_time_rilascio_emitted.Count > 0)
            {
                bParam.Codes.Clear();
                bParam.Codes.Add(patients_time_rilascio_emitted);
                bParam.Parameters["BeginTransaction"] = "true";
                await local.delete_patients(bParam);
                await write_id_sincro(local, pa_medi);      // Emette un nuovo id_sincro, perche dopo il ONLINE la data di ultimo invio si azzera
            }

            bParam.Codes.Clear();
            bParam.Parameters.Clear();
            bParam.Parameters["userid"] = pa_medi;
            // In FULL the guest doctor's own record is removed locally after the patient cleanup.
            await local.delete_doctor(bParam);
        }
        #endregion EMIT_PART2

        return "";
    }

    /// <summary>
    /// Sincronizzazione dei dati del medico tra source e target.
    /// </summary>
    /// <param name="pa_medi"></param>
    /// <param name="local"></param>
    /// <param name="remote"></param>
    /// <returns></returns>
    public async Task<String> Synchro_Doctor(String pa_medi, RRS local, RRS remote, synchro_type type = synchro_type.FULL, String WindowName = "", string logged_pa_medi = "")
    {
        // Leave a token to MillewinDB if ClientNewRRS is employed
        Box b = new Box();
        Box return_value = new Box();
        try
        {
            // The SYNCHRONIZE lock (tipo 9) is used only when one side is ClientNewRRS, and it is
            // placed on the other side. It is released at the end of the try block and in the
            // catch.
            if (local.whoami() == "ClientNewRRS" || remote.whoami() == "ClientNewRRS")
            {
                RRS DBConnection;
                if (local.whoami() == "ClientNewRRS")
                    DBConnection = remote;
                else
                    DBConnection = local;
                // Set locking request SYNCHRONIZE for MillewinDB.token
                b.Parameters["info_id"] = pa_medi;
                b.Parameters["tipo"] = "9";
                b.Parameters["minuti"] = Settings.global.MAX_SYNCHRO_TIMING_MINUTES.ToString();
                // With "minuti" set, this removes only lock tokens older than
                // MAX_SYNCHRO_TIMING_MINUTES, so a lock left by a crashed run does not block
                // forever.
                await DBConnection.delete_tokens(b);
                logger.LogDebug("Remove MillewinDB.token.SYNCHRONIZE  of the user that aren't valid anymore, userid: " + pa_medi);

                b.Codes[pa_medi] = "SYNCHRO-" + pa_medi + "-9";
                b.Parameters["tipo"] = "9";
                b.Parameters["origine"] = "E";
                b.Parameters["time_rilascio"] = DBConnection.now_ts(b).Result.Parameters["now_ts"];
                return_value = await DBConnection.insert_tokens(b);
                // If concurrent synchronization skip
                if (return_value.Parameters.ContainsKey("nRecordsInsert") && return_value.Parameters["nRecordsInsert"] == "0")
                {
                    logger.LogInformation("Concurrent synchronization, skip on this machine synchronization for userid: " + pa_medi);
                    return "concurrent_synchronization";
                }
            }

            string SyncPrescriptionsEnabled = global.TIME_RILASCIO;
            logger.LogDebug("Debug Enabled");
            logger.LogInformation("source: " + local.whoami());
            logger.LogInformation("target: " + remote.whoami());

            #region Check Time Versions
            // Check for time and version before any synchro operation
            return_value = await local.now_ts(b);
            string Major = return_value.Parameters["Major"];
            string Minor = return_value.Parameters["Minor"];
            DateTime SourceDate;
            DateTime.TryParseExact(return_value.Parameters["now_ts"], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out SourceDate);
            return_value = await remote.now_ts(b);
            DateTime TargetDate;
            DateTime.TryParseExact(return_value.Parameters["now_ts"], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out TargetDate);

            // Both servers' clocks must agree within MAX_DIFFERENCE_TIMING seconds, because token
            // times from one side are compared with record times on the other. Example:
            // 10:00:00.000 against 10:00:45.500 differs by 45.5 s.
            if (Math.Abs((TargetDate - SourceDate).TotalSeconds) >= Settings.global.MAX_DIFFERENCE_TIMING)
            {
                throw new Exception($"Superato il massimo scarto temporale consentito. Orario source {SourceDate}, orario target {TargetDate} differenza in minuti: {Math.Abs((TargetDate - SourceDate).TotalMinutes)}");
            }
            // The source's Major and Minor must match the target's exactly.
            if (Major != return_value.Parameters["Major"] || Minor != return_value.Parameters["Minor"])
            {
                throw new Exception($"Versioni Client/Server differenti: {Major + "." + Minor}  -  {return_value.Parameters["Major"] + "." + return_value.Parameters["Minor"]}");
            }
            #endregion Check Time Versions

            // The H12 registry value is compared without regard to case against "SI"; any other
            // value, including the default "NO", disables it.
            bool abilita_postazione_H12 = Tools.getValueFromReg(string.Empty, "abilita_postazione_H12", "NO").ToUpper() == "SI";
            SyncPrescriptionsEnabled = Tools.getValueFromReg(string.Empty, "SyncPrescriptionsEnabled", Settings.global.DEFAULTSYNCPRESCRIPTIONSENABLED);
            logger.LogInformation($"SyncPrescriptionsEnabled = {SyncPrescriptionsEnabled}");
            MapField<string, string> list_codes_patients_to_receive = null;

            if (!global.CHECK && !abilita_postazione_H12)
            {
                #region Users
                view.set_view_name(WindowName + "" + pa_medi);
                view.set_label_description("Inoltro dei dati del medico locale al target.");
                b.Parameters["pa_medi"] = pa_medi;
                return_value = await local.get_user_data(b);
                if (return_value.Parameters.ContainsKey("Error"))
                {
                    logger.LogError(pa_medi + " not found on source database.");
                    return pa_medi + " not found on source database.";
                }
                view.set_view_name(WindowName + "Dott. " + return_value.Parameters["nomeuser"] + " " + return_value.Parameters["cognomeuser"]);
                return_value = await remote.set_user_data(return_value);
                if (return_value.Parameters.ContainsKey("Error"))
                {
                    logger.LogError(pa_medi + " error setting user data on target database.");
                    return pa_medi + " error setting user data on target database.";
                }
                // Set locking for concurrent changing
                b.Parameters["data_upd"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                b.Parameters["time_last"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                b.Parameters["time_accesso"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                b.Parameters["datalog"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                b.Parameters["datapass"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                b.Parameters["pa_medi"] = "0000008";
                b.Parameters["nomeuser"] = "DEVELOP";
                b.Parameters["cognomeuser"] = "Develop-Sylenor";
                b.Parameters["codice_regionale"] = "";
                b.Parameters["indirizzo"] = "";
                b.Parameters["citta"] = "Firenze";
                b.Parameters["ut_cf"] = "";
                b.Parameters["ut_usl"] = "";
                b.Parameters["distretto_usl"] = "";
                b.Parameters["nomepass"] = Settings.global.DEVELOP_NOMEPASS;
                b.Parameters["tipo_utente"] = "D";
                b.Parameters["mw_attivazione"] = "";
                b.Parameters["abilitazione"] = "";
                b.Parameters["parola"] = Settings.global.DEVELOP_PAROLA;
                // A fixed user record is written on the target after the real one, and in FULL
                // also on the source. The existing note says FULL stalls without it on the source.
                await remote.set_user_data(b);
                if (type == synchro_type.FULL)
                {
                    // se non imposto il locking , non va piu in FULL i medici si bloccano
                    await local.set_user_data(b);
                }
                #endregion Users
            }
            else if (abilita_postazione_H12)
            {
                view.set_view_name(WindowName + "" + pa_medi + " postazione H12");
            }
            else
            {
                view.set_view_name(WindowName + "" + pa_medi + " CHECK ");
            }

            #region UserOpzioni
            Box user = new Box();
            user.Codes[pa_medi] = "";
            if (await updating_data(type, pa_medi, "users", null, local, remote, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT, null, user.Codes))
            {
                return pa_medi + " updating_data local,remote.";
            }
            if (type == synchro_type.FULL)
            {
                if (await updating_data(type, pa_medi, "users", null, remote, local, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT, null, user.Codes))
                {
                    return pa_medi + " updating_data remote,local.";
                }
            }
            #endregion Users

            // now_ts of emitter that started synchronization
            return_value = await local.now_ts(b);
            string time_sincro = return_value.Parameters["now_ts"];

            #region Gettoni
            view.set_label_description("Emissione dei dati verso il target.");
            if (type == synchro_type.EMIT_ALL_WITH_GETTONI)
            {
                // Send all the gettoni
                logger.LogInformation("Emit gettoni");
                if (await updating_data(type, pa_medi, "gettoni", "1800-01-01 00:00:00-00:00", local, remote, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
                {
                    return pa_medi + " updating_data gettoni.";
                }
            }
            #endregion Gettoni

            #region UT_STORY
            MapField<string, string> return_time_rilascio;
            if (!abilita_postazione_H12)
            {
                if (type == synchro_type.FULL || type == synchro_type.EMIT_ALL_WITH_GETTONI)
                {
                    logger.LogInformation("Emit ut_story");
                    // The ut_story token is keyed by "ut_story", not by pa_medi, so it is shared
                    // by all doctors on that pair.
                    return_time_rilascio = await get_time_rilascio(type, "3", "ut_story", local, remote);
                    logger.LogInformation(string.Format("Emit ut_story, token detected: {0}", return_time_rilascio));
                    if (await updating_data(type, pa_medi, "ut_story", return_time_rilascio["time_rilascio"], local, remote, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
                    {
                        return pa_medi + " ut_story local,remote.";
                    }
                    await insert_token(type, "ut_story", "3", time_sincro, local, remote);
                    if (!abilita_postazione_H12 && type == synchro_type.FULL)
                    {
                        view.set_label_description("Ricezione dei dati dal target.");
                        return_time_rilascio = await get_time_rilascio(type, "3", "ut_story", remote, local);
                        logger.LogInformation(string.Format("Receive ut_story by {0}", return_time_rilascio));
                        if (await updating_data(type, pa_medi, "ut_story", return_time_rilascio["time_rilascio"], remote, local, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
                        {
                            return pa_medi + "  ut_story remote,local.";
                        }
                        await insert_token(type, "ut_story", "3", time_sincro, remote, local);
                    }
                }
            }
            #endregion UT_STORY

            #region DELSTORY
            if (!abilita_postazione_H12)
            {
                if (type == synchro_type.FULL)
                {
                    // Send dels of the other doctors to synro type's doctor
                    view.set_label_description("Ricezione dei dati dal target.");
                    return_time_rilascio = await get_time_rilascio(type, "0", pa_medi, remote, local);
                    logger.LogInformation(string.Format("Receive delstory, token detected: {0}", return_time_rilascio));
                    if (await updating_data(type, pa_medi, "delstory", return_time_rilascio["time_rilascio"], remote, local, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
                    {
                        return pa_medi + " delstory remote, local.";
                    }
                    await insert_token(type, pa_medi, "0", time_sincro, remote, local);
                }

                // Send dels of the synro type's doctor to the others
                view.set_label_description("Emissione dei dati verso il target.");
                return_time_rilascio = await get_time_rilascio(type, "0", pa_medi, local, remote);
                logger.LogInformation(string.Format("Emit delstory, token detected:{0}", return_time_rilascio));
                if (await updating_data(type, pa_medi, "delstory", return_time_rilascio["time_rilascio"], local, remote, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
                {
                    return pa_medi + " delstory local,remote.";
                }
                await insert_token(type, pa_medi, "0", time_sincro, local, remote);
            }
            #endregion DELSTORY
            #region AGENDAE
            // Send Agenda prescriptions, and crossage
            view.set_label_description("Emissione dei dati verso il target.");
            // agendae, crossage and agenda share the single tipo 4 token. It is written only after
            // all three succeed, so a failure in any of them resends all three from the same time.
            return_time_rilascio = await get_time_rilascio(type, "4", pa_medi, local, remote);
            logger.LogInformation(string.Format("Emit agendae, token detected::{0}", return_time_rilascio));
            if (await updating_data(type, pa_medi, "agendae", return_time_rilascio["time_rilascio"], local, remote, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
            {
                return pa_medi + " agendae local,remote.";
            }
            logger.LogInformation(string.Format("Emit crossage, token detected: {0}", return_time_rilascio));
            if (await updating_data(type, pa_medi, "crossage", return_time_rilascio["time_rilascio"], local, remote, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
            {
                return pa_medi + " crossage local, remote.";
            }
            logger.LogInformation(string.Format("Emit agenda, token detected:{0}", return_time_rilascio));
            if (await updating_data(type, pa_medi, "agenda", return_time_rilascio["time_rilascio"], local, remote, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
            {
                return pa_medi + " agenda local,remote.";
            }
            await insert_token(type, pa_medi, "4", time_sincro, local, remote);
            #endregion AGENDAE

            #region PHONE
            // Send Addressbook (PHONE)
            return_time_rilascio = await get_time_rilascio(type, "5", pa_medi, local, remote);
            logger.LogInformation(string.Format("Emit addressbook, token detected:{0}", return_time_rilascio));
            if (await updating_data(type, pa_medi, "phone", return_time_rilascio["time_rilascio"], local, remote, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
            {
                return pa_medi + " phone local,remote.";
            }
            await insert_token(type, pa_medi, "5", time_sincro, local, remote);
            #endregion PHONE

            #region USER_OPZIONI
            // Send UserOpzioni
            return_time_rilascio = await get_time_rilascio(type, "6", pa_medi, local, remote);
            logger.LogInformation(string.Format("Emit user_opzioni, token detected:{0}", return_time_rilascio));
            if (await updating_data(type, pa_medi, "user_opzioni", return_time_rilascio["time_rilascio"], local, remote, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
            {
                return pa_medi + " user_opzioni local,remote.";
            }
            await insert_token(type, pa_medi, "6", time_sincro, local, remote);
            #endregion USER_OPZIONI

            #region PAZIENTI LogSupervisor start logging
            // Imposta invio e ricezione pazienti , changed_users deve essere emesso in ogni caso
            // Il client deve emettere per il server il suo id , se changed_user è false , il time_rilascio dello user corrisponde con 
            // il suo id memorizzato dentro lo user, messo a 00 solo da emit_changed_users ed rimesso sempre dentro emit_change_users
            // N.B. prima di tutto dopo tutto e nel mezzo il cloud ha cancellato quasi sempre i pazienti inutili-inesistenti o defunti, 
            // dopo aver salvato questo id non posso piu emetterli per non emettere fantasmi
            string id_sincro_from_emit_source = await write_id_sincro(local, pa_medi);
            string id_sincro = id_sincro_from_emit_source;
            string id_sincro_emit_target = id_sincro_from_emit_source;
            await write_id_sincro(remote, pa_medi, true, id_sincro);

            // Get time of latest patient change
            MapField<string, string> return_time_rilascio_emit = await get_time_rilascio(type, "1", pa_medi, local, remote);
            logger.LogInformation("last time_last Doctor emit ( token detected: ): " + return_time_rilascio_emit["time_rilascio"]);
            MapField<string, string> return_time_rilascio_receiver = await get_time_rilascio(type, "1", pa_medi, remote, local);
            logger.LogInformation("last time time_last Doctor received ( token detected: ): " + return_time_rilascio_receiver["time_rilascio"]);

            // Get patients changed of remote request model just code and gettoni
            if (!abilita_postazione_H12 && type == synchro_type.FULL)
            {
                b.Parameters.Clear();
                b.Parameters["table"] = "pazienti";
                b.Parameters["time_rilascio"] = return_time_rilascio_receiver["time_rilascio"];
                b.Parameters["pa_medi"] = pa_medi;
                b.Parameters["SyncPrescriptionsEnabled"] = SyncPrescriptionsEnabled;
                return_value = await remote.get_rowid_of_records_changed(b);
                list_codes_patients_to_receive = return_value.Codes;
            }

            logger.LogInformation("Emit patients");
            bool updating_data_with_error;
            updating_data_with_error = await updating_data(type, pa_medi, "pazienti", return_time_rilascio_emit["time_rilascio"], local, remote, Settings.global.TOTAL_CONCURRENT_PATIENTS_EMIT, id_sincro);
            if (!updating_data_with_error)
            {
                await insert_token(type, pa_medi, "1", time_sincro, local, remote);     // source emit patients successful emit patients
            }
            else
            {
                logger.LogError("Emit patients with errors, not insert_token");
            }

            #region PAZIENTI RECEIVER BEGIN
            if (type == synchro_type.FULL)
            {
                // -------------------- INIZIO Apertura cursore del doctor che riceve -------------------

                // Send Agenda prescriptions, and crossage
                view.set_label_description("Ricezione dei dati dal target.");
                return_time_rilascio = await get_time_rilascio(type, "4", pa_medi, remote, local);
                logger.LogInformation(string.Format("Receive Agenda,token detected:{0}", return_time_rilascio));
                if (await updating_data(type, pa_medi, "agendae", return_time_rilascio["time_rilascio"], remote, local, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
                {
                    return pa_medi + " agendae remote,local.";
                }
                if (await updating_data(type, pa_medi, "crossage", return_time_rilascio["time_rilascio"], remote, local, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
                {
                    return pa_medi + " crossage remote,local.";
                }
                if (await updating_data(type, pa_medi, "agenda", return_time_rilascio["time_rilascio"], remote, local, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT))
                {
                    return pa_medi + " agenda remote, local.";
                }
                await insert_token(synchro_type.FULL, pa_medi, "4", time_sincro, remote, local);

                // Send Addressbook (PHONE)
                return_time_rilascio = await get_time_rilascio(type, "5", pa_medi, remote, local);
                logger.LogInformation(string.Format("Receive addressbook,token detected:{0}", return_time_rilascio));
                await updating_data(type, pa_medi, "phone", return_time_rilascio["time_rilascio"], remote, local, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT);
                await insert_token(synchro_type.FULL, pa_medi, "5", time_sincro, remote, local);

                // Send UserOpzioni
                return_time_rilascio = await get_time_rilascio(type, "6", pa_medi, remote, local);
                logger.LogInformation(string.Format("Receive user_opzioni,token detected:{0}", return_time_rilascio));
                await updating_data(type, pa_medi, "user_opzioni", return_time_rilascio["time_rilascio"], remote, local, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT);
                await insert_token(synchro_type.FULL, pa_medi, "6", time_sincro, remote, local);

                // Update patients that are out of synchronization
                if (!abilita_postazione_H12)
                {
                    logger.LogInformation("Receiving patients");
                    logger.LogInformation("id_sincro emitting: " + id_sincro);
                    string id_sincro_received_from_receiver = await get_id_sincro(remote, pa_medi);
                    logger.LogInformation("id_sincro receiving: " + id_sincro_received_from_receiver);
                    // If the target's id_sincro still equals ours, the list captured before the
                    // emit is used. Otherwise a new id is written on the target, copied to the
                    // source, and the list is recomputed (null), now including patients just
                    // received from the source.
                    if (id_sincro == id_sincro_received_from_receiver)
                    {
                        updating_data_with_error = await updating_data(type, pa_medi, "pazienti", return_time_rilascio_receiver["time_rilascio"], remote, local, Settings.global.TOTAL_CONCURRENT_PATIENTS_EMIT, id_sincro, list_codes_patients_to_receive);
                    }
                    else
                    {
                        // id_sincro changed ( out of emit window ) and receive each patient modified
                        logger.LogInformation("source ended issuing phase and id_sincro has changed, so target emit all modify patients, included the received by the partner.");
                        id_sincro_emit_target = await write_id_sincro(remote, pa_medi);
                        logger.LogInformation("set a new id_sincro: " + id_sincro);
                        await write_id_sincro(local, pa_medi, true, id_sincro_emit_target);       // Forza la scrittura in remoto dell'id_sincro di ciò che ho ricevuto

                        updating_data_with_error = await updating_data(type, pa_medi, "pazienti", return_time_rilascio_receiver["time_rilascio"], remote, local, Settings.global.TOTAL_CONCURRENT_PATIENTS_EMIT, id_sincro, null, null);
                    }
                    if (!updating_data_with_error)
                    {
                        await insert_token(type, pa_medi, "1", time_sincro, remote, local);
                        logger.LogInformation("patients emitted without errors");

                        // Actions for sender that is in end phase
                        return_value = await local.now_ts(b);
                        time_sincro = return_value.Parameters["now_ts"];
                        logger.LogInformation("id_sincro : " + id_sincro);
                        string id_sincro_received_by_sender = await get_id_sincro(local, pa_medi);
                        logger.LogInformation("id_sincro receiving ( source ) : " + id_sincro_received_by_sender);
                        // Each side gets its end token only if its id_sincro was not replaced
                        // during the run.
                        if (id_sincro == id_sincro_received_by_sender)              // token for source only if id_sincro is still valid
                        {
                            await insert_token(type, pa_medi, "1", time_sincro, local, remote);
                        }

                        // // Actions for receiver that is in end phase
                        string id_sincro_emit_target_by_emit_target = await get_id_sincro(remote, pa_medi);
                        logger.LogInformation("id_sincro emitting ( target ) : " + id_sincro_emit_target_by_emit_target);
                        // The target's end token uses the id it emitted with, which differs from
                        // id_sincro when the branch above wrote a new one.
                        if (id_sincro_emit_target == id_sincro_emit_target_by_emit_target)    // token for target only if id_sincro is still valid
                        {
                            await insert_token(type, pa_medi, "1", time_sincro, remote, local);
                        }
                    }
                    else
                    {
                        // sono qui per errori nella ricezione dei pazienti -> notifica operatore.
                        logger.LogError("Receiving patients with errors, not insert_token");
                    }
                }
            }
            #endregion PAZIENTI RECEIVER END
            #endregion PAZIENTI

            // Remove locking request SYNCHRONIZE for MillewinDB.token
            if (local.whoami() == "ClientNewRRS" || remote.whoami() == "ClientNewRRS")
            {
                RRS DBConnection;
                if (local.whoami() == "ClientNewRRS")
                    DBConnection = remote;
                else
                    DBConnection = local;
                b.Parameters.Clear();
                b.Parameters["info_id"] = pa_medi;
                b.Parameters["tipo"] = "9";
                await DBConnection.delete_tokens(b);
                logger.LogDebug("Remove MillewinDB.token.SYNCHRONIZE for userid: " + pa_medi);
            }
        }
        catch
        {
            // When error remove locking request SYNCHRONIZE for MillewinDB.token
            if (local.whoami() == "ClientNewRRS" || remote.whoami() == "ClientNewRRS")
            {
                RRS DBConnection;
                if (local.whoami() == "ClientNewRRS")
                    DBConnection = remote;
                else
                    DBConnection = local;
                b.Parameters.Clear();
                b.Parameters["info_id"] = pa_medi;
                b.Parameters["tipo"] = "9";
                await DBConnection.delete_tokens(b);
                logger.LogError("Error so now delete MillewinDB.token.SYNCHRONIZE for userid: " + pa_medi);
            }
            throw;
        }
        return "";
    }

    /// <summary>
    /// Backup del dottore sul disco
    /// </summary>
    /// <param name="pa_medi"></param>
    /// <param name="remote"></param>
    /// <param name="WindowName"></param>
    /// <param name="path"></param>
    /// <returns></returns>
    public async Task<String> Backup_Doctor_DB(String pa_medi, RRS remote, String WindowName = "", String path = null)
    {
        view.set_view_name(WindowName + "" + pa_medi);
        view.set_label_description("Backup dei dati del medico dal cloud su disco.");
        try
        {
            Box bM = new Box();
            bM.Codes[pa_medi] = "";

            // path for the backup
            if (string.IsNullOrEmpty(path))
            {
                path = Tools.getMillewinPath();
            }
            path = !path.EndsWith(@"\") ? path + @"\" : path;
            // Spaces, slashes and colons from the local date string are replaced, since slashes
            // and colons cannot appear in a folder name.
            path = path + @"BKP_" + DateTime.Now.ToString().Replace(" ", "_").Replace("/", "_").Replace(":", "_") + @"\";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // Only this doctor's users row is backed up, through the single code in bM.
            if (await backuping_data(pa_medi, "users", System.DateTime.Now.ToString(), remote, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT, path, bM.Codes))
            {
                return "Err" + pa_medi + " backuping_data local,remote.";
            }
            if (await backuping_data(pa_medi, "pazienti", System.DateTime.Now.ToString(), remote, Settings.global.TOTAL_CONCURRENT_PATIENTS_EMIT, path))
            {
                return pa_medi + " backuping_data local,remote.";
            }
        }
        catch
        {
            throw;
        }
        return path;

    }

    /// <summary>
    /// Restore del dottore dal disco
    /// </summary>
    /// <param name="local"></param>
    /// <param name="sPath"></param>
    /// <param name="WindowName"></param>
    /// <returns></returns>
    public async Task<String> Restore_Doctor_DB(RRS local, String sPath, String WindowName = "")
    {
        view.set_view_name(WindowName);
        view.set_label_description("Restore dei dati del medico da disco.");
        try
        {
            MillewinDB.GetIstance().get_DDL_PostgresTemporary("users");
            if (!Directory.Exists(sPath))
            {
                return "La cartella " + sPath + " non esiste";
            }
            if (await restoring_data("users", System.DateTime.Now.ToString(), local, Settings.global.TOTAL_CONCURRENT_RECORDS_EMIT, sPath))
            {
                return "Error restoring_data local,remote.";
            }
            if (await restoring_data("pazienti", System.DateTime.Now.ToString(), local, Settings.global.TOTAL_CONCURRENT_PATIENTS_EMIT, sPath))
            {
                return "Error restoring_data local,remote.";
            }
        }
        catch
        {
            throw;
        }
        return "";
    }

    #region Utils FUNCTIONS
    /// <summary>
    /// get id_sincro
    /// </summary>
    /// <param name="actor"></param>
    /// <param name="pa_medi"></param>
    /// <returns></returns>
    async Task<String> get_id_sincro(RRS actor, string pa_medi)
    {
        string id_sincro = "CHECK";
        if (!Settings.global.CHECK)
        {
            Box b = new Box();
            b.Parameters["userid"] = pa_medi;           // Chiave per recuperare il profilo dell'utente
            b = await actor.get_id_sincro(b);
            // The stored id is read on every call. In CHECK mode the literal "CHECK" is returned
            // without contacting the actor.
            id_sincro = b.Parameters["id_sincro"];      // Uso id_sincro precedentemente memorizzato, sempre all'inizio della sincronizzazione
        }
        return id_sincro;
    }

    /// <summary>
    /// Write id_sincro into user
    /// </summary>
    /// <param name="actor"></param>
    /// <param name="pa_medi"></param>
    /// <param name="set_id_sincro"></param>
    /// <param name="id_sincro"></param>
    /// <returns></returns>
    async Task<String> write_id_sincro(RRS actor, string pa_medi, bool set_id_sincro = false, string id_sincro = null)
    {
        if (Settings.global.CHECK)
        {
            return "CHECK Enable";
        }

        Box b = new Box(); // Serve per memorizzare l'id di sincronizzazione nell'utente che dura per tutta la procedura di emissione Source , se set_id_sincro == true set che emette Target è diverso da source
        Box b_now_ts = await actor.now_ts(b);   // Serve per memorizzare l'id di sincronizzazione nell'utente che dura per tutta la procedura di emissione Source
        string time_sincro = b_now_ts.Parameters["now_ts"]; // Serve per memorizzare l'id di sincronizzazione nell'utente che dura per tutta la procedura di emissione Source
        b.Parameters["userid"] = pa_medi;           // Chiave per recuperare il profilo dell'utente
        b.Parameters["time_sincro"] = time_sincro;  // scrittura dei nuovi parametri che identificano l'inizio della sincronizzazione
        if (set_id_sincro)
        {
            b.Parameters["set_id_sincro"] = "yes";  // Scrittura del nuovo id di sincronizzazione
            // When forcing an id and none is given, a new Guid is used.
            if (id_sincro == null)
            {
                id_sincro = System.Guid.NewGuid().ToString();
            }
            b.Parameters["id_sincro"] = id_sincro;
        }
        b_now_ts = await actor.write_id_sincro(b);               // Memorizzazione su local
        // The actor's reply wins when it returns an id. Otherwise the given or generated id is
        // returned, which stays null when set_id_sincro is false and the actor returns none.
        if (b_now_ts.Parameters.ContainsKey("id_sincro"))
        {
            id_sincro = b_now_ts.Parameters["id_sincro"];
        }
        logger.LogInformation("id_sincro: " + id_sincro);
        return id_sincro;
    }

    /// <summary>
    /// Get latest time of partner
    /// </summary>
    /// <param name="type"></param>
    /// <param name="tipo"></param>
    /// <param name="pa_medi"></param>
    /// <param name="sender"></param>
    /// <param name="receiver"></param>
    /// <param name="codes"></param>
    /// <returns></returns>
    async Task<MapField<string, string>> get_time_rilascio(synchro_type type, string tipo, string pa_medi, RRS sender, RRS receiver, MapField<string, string> codes = null)
    {
        // Se lo metto cosi sono forzato a passare tutto e a checkare all'infinito tutta roba che potrebbe essere gia stata passata, ma è
        // in questo modo mi sbarazzo del problema degli utenti con i gettoni a -1
        if (type == synchro_type.EMIT_ALL_WITH_GETTONI || Settings.global.CHECK)
        {
            Box b = new Box();
            b.Codes.Clear();
            b.Codes["time_rilascio"] = "1800-01-01 00:00:00-00:00";
            return b.Codes;
        }

        // A configured TIME_RILASCIO overrides the stored tokens for every tipo, including the
        // per-patient tipo 2 lookup.
        if (global.TIME_RILASCIO != null)
        {
            Box b = new Box();
            b.Codes.Clear();
            b.Codes["time_rilascio"] = global.TIME_RILASCIO;
            return b.Codes;
        }

        Box b_param = new Box();
        b_param.Parameters["tipo"] = tipo;
        b_param.Parameters["info_id"] = pa_medi;
        // The code filter is sent only for 150 codes or fewer. Example: 120 codes ask for just
        // those patients, while 151 ask for the whole set.
        if (tipo == "2" && codes != null && codes.Count <= 150)
        {
            b_param.Parameters["filtered_codes"] = "yes";
            foreach (var item in codes)
            {
                b_param.Codes[item.Key] = item.Value;
            }
        }

        // emit_tokens deve essere chiamato per aggiornare i time_rilascio , non devono essere emessi
        Box b_tokens = await sender.get_emit_tokens(b_param);
        // Check token received with respect the sender
        Box return_value = await receiver.check_received_tokens(b_tokens);
        if (return_value.Parameters.ContainsKey("removed_tokens") && return_value.Parameters["removed_tokens"].Trim() != "")
        {
            return_value.Parameters["tipo"] = tipo;
            await sender.delete_tokens(return_value);
        }

        // For tipo 2 the whole code map is returned, one release time per patient, instead of a
        // single time_rilascio entry.
        if (tipo == "2")
        {
            // restituisco l'intera model perche mi contiene i pazienti
            return return_value.Codes;
        }

        // The reply must carry gettone_id; MapField's indexer throws on a missing key. "Never
        // synchro" maps to the earliest time, so everything is sent.
        if (return_value.Parameters["gettone_id"] == "Never synchro")
        {
            return_value.Codes.Clear();
            return_value.Codes["time_rilascio"] = "1800-01-01 00:00:00-00:00";
        }
        else
        {
            return_value.Codes.Clear();
            return_value.Codes["time_rilascio"] = return_value.Parameters["time_rilascio"];
        }
        return return_value.Codes;
    }

    /// <summary>
    /// Insert the tokens of emission on the sender and of reception on the receiver
    /// </summary>
    /// <param name="type"></param>
    /// <param name="info_id"></param>
    /// <param name="tipo"></param>
    /// <param name="time_rilascio"></param>
    /// <param name="sender"></param>
    /// <param name="receiver"></param>
    /// <returns></returns>
    async Task<Box> insert_token(synchro_type type, string info_id, string tipo, string time_rilascio, RRS sender, RRS receiver)
    {
        Box return_value = new Box();

        // EMIT_ALL_WITH_GETTONI and CHECK never write tokens, so the next normal run still starts
        // from the previous stored time.
        if (type == synchro_type.EMIT_ALL_WITH_GETTONI || Settings.global.CHECK)
        {
            // Nessun token deve essere scritto per inseguire i dati che sono stati emessi per l'ultima volta e tra milioni di anni
            // sono ancora pronti a reiniettarsi nel sistema.
            return return_value;
        }

        Box b = new Box();
        // The same random uid is written as "E" on the sender and "R" on the receiver, so the two
        // token rows can be matched.
        ShortGuid uid = Guid.NewGuid();
        b.Codes[info_id] = uid;      // casuale paz,ut
        b.Parameters["tipo"] = tipo;        // 0 "delstory", 1 "pazienti", 2 "paz_agg", 3 "ut_story", 4 "agendae", 5 "phone", 6 "user_opzioni"
        b.Parameters["origine"] = "E";      // origine E emissione
        b.Parameters["time_rilascio"] = time_rilascio;
        await sender.insert_tokens(b);
        b.Parameters["origine"] = "R";      // emissione R ricevuto match con uid
        return_value = await receiver.insert_tokens(b); // inserisco ed ottengo i parametri possibili nRecordsInsert errore di inserimento justTest Test eseguito
        return return_value;
    }

    /// <summary>
    /// VerifyLocalAttachments
    /// SINCRO: pazienti attachments Service
    /// Questa procedura riconosce una symbolic-link e la rimuove crea una copia e sposta tutti gli attacchi nella cartella locale
    ///   ImgDir=S:\MILLEWIN\IMAGES\                                      Valore di Millewin
    ///   ImgDir_Local=S:\MWDC_IMAGES\                                    Valore per il mapping ( nuovo CHIAVE )
    ///   sPathImgServer                                                  Valore effettivo di rete cloud
    ///   
    /// Quando arrivano bisogna vedere se sono stati modificati rispetto ad ImgDir,
    /// - If file !exist in ImgDir_Local then copy from ImgDir
    /// - If file exist the diff on ImgDir and ImgDir_Local
    /// </summary>
    /// <param name="b"></param>
    public void VerifyLocalAttachments(Box b)
    {
        string ImgDir_Local = "";
        string sPathImgServer = "";

        try
        {
            ImgDir_Local = Tools.getValueFromReg(@"\OPZIONI", "ImgDir_Local", "");

            if (String.IsNullOrEmpty(ImgDir_Local))
            {
                logger.LogError("Cannot find register key: ImgDir_Local in OPZIONI.");
                return;
            }

            // The trailing backslash is needed because paths are joined by plain concatenation.
            if (!ImgDir_Local.EndsWith(@"\"))
                ImgDir_Local += @"\";
            sPathImgServer = Tools.getMillewinImgdir();

            foreach (KeyValuePair<string, string> codes in b.Codes)
            {
                string PathFile = codes.Key;
                // Keys are relative paths. Any path that resolves outside either image root, for
                // example through "..", is skipped and logged.
                if (!IsInsideFolder(ImgDir_Local, PathFile) || !IsInsideFolder(sPathImgServer, PathFile))
                {
                    logger.LogError("VerifyLocalAttachments: attachment path outside image folder: " + PathFile);
                    continue;
                }
                // Copy only when the local file is missing and the server file exists. A file
                // missing on both sides is ignored.
                if (!File.Exists(ImgDir_Local + PathFile) && File.Exists(sPathImgServer + PathFile))
                {
                    File.Copy(sPathImgServer + PathFile, ImgDir_Local + PathFile);
                }
                else if (File.Exists(sPathImgServer + PathFile))
                {
                    FileInfo fi_local = new FileInfo(ImgDir_Local + PathFile);
                    FileInfo fi_remote = new FileInfo(sPathImgServer + PathFile);
                    // Any difference in length, creation time or write time replaces the local
                    // copy.
                    if (fi_local.Length != fi_remote.Length ||
                        fi_local.CreationTime != fi_remote.CreationTime ||
                        fi_local.LastWriteTime != fi_remote.LastWriteTime)
                    {
                        File.Copy(sPathImgServer + PathFile, ImgDir_Local + PathFile, true);
                        // Both times are copied from the server file after the copy, so the next
                        // comparison matches and the file is not copied again.
                        File.SetCreationTime(ImgDir_Local + PathFile, fi_remote.CreationTime);
                        File.SetLastWriteTime(ImgDir_Local + PathFile, fi_remote.LastWriteTime);
                    }
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError("VerifyLocalAttachments: " + e.Message + "  ImgDir_Local:" + ImgDir_Local + " sPathImgServer:" + sPathImgServer, e.StackTrace);
        }
    }

    private static bool IsInsideFolder(string baseDir, string relativePath)
    {
        try
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The root gets a trailing separator so that a sibling folder sharing the prefix does
            // not pass. Example: root "C:\img\" rejects "C:\img2\a.jpg".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            // baseDir must already end with a separator. An empty baseDir resolves against the
            // current directory.
            string full = Path.GetFullPath((baseDir ?? "") + relativePath);
            // Paths are compared without regard to case.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Paths that GetFullPath rejects count as outside.
            return false;
        }
    }

    /// <summary>
    ///
    ///  M E T O D O   D I   S I N C R O N I Z Z A Z I O N E
    ///
    /// Synchronizzazione di un database di tipo RRS con un altro. il metodo è atomico e salva i progressi dell'aggiornamento.
    /// dato un riferimento al database di origine e ad un database di tipo target, date le credenziali dell'account operante,
    /// la tabella che si desidera sincronizzare. Il metodo emette in atomicita i dati, dopo aver ricevuto un
    /// orario di ricezione relativo all'ultima sincronizzazione (orario nullo nessuna sincronizzazione effettuata in precedenza),
    /// Il metodo prima di chiedere la modifiche al database di origine verifica la correttezza del time di ricezione emesso dal
    /// database di destinazione, poiche dotato di gettoni non emetterà comunqie quel dato, il metodo scorrerà i gettoni della
    /// tabella "ut_emette" in cerca di quei record dove il db emettente ha il gettone killer, vale a dire che in futuro al successivo
    /// riavvio sarà obbligato ad emettere tutto, mentre il db di destinazione ha il gettone di ricezione nullo. Tali record vengono
    /// cancellati in emissione e in ricezione.
    /// </summary>
    /// <param name="sender">Database di origine</param>
    /// <param name="receiver">Database di destinazione</param>
    /// <param name="table">Tabella Delstory Utenti Pazienti agenda agendae crossage zeromaster "Gli altri non ne hanno bisogno".</param>
    /// <param name="num_records_emit">Numero di record emessi alla volta.</param>
    /// <param name="id_sincro">Id di sincronizzazione serve per riconoscere gli utenti che sul cloud di tipo certe hanno cambiato pin board</param>
    /// <param name="list_codes">Serve per forzare l'emissione di pazienti che non hanno validità di time_rilascio</param>

    public async Task<Boolean> updating_data(synchro_type type, string pa_medi, string table, string time_rilascio, RRS sender, RRS receiver, Int32 num_records_emit, string id_sincro = null, MapField<string, string> list_codes = null, MapField<string, string> patients_time_rilascio = null, bool NoDelStory = false)
    {
        Box b = new Box(); Box return_value;
        view.set_label_text(table);

        // Make patients emitted
        string SyncPrescriptionsEnabled = "yes";
        if (table == "pazienti")
        {
            SyncPrescriptionsEnabled = Tools.getValueFromReg(string.Empty, "SyncPrescriptionsEnabled", Settings.global.DEFAULTSYNCPRESCRIPTIONSENABLED);
        }
        List<string> updating_data_with_error = new List<string>();
        #region REMOVE THE PATIENTS THAT AREN'T PART OF THE UT_EMETTE'S GETTONI
        if (list_codes == null)
        {
            b.Parameters["table"] = table;
            b.Parameters["time_rilascio"] = time_rilascio;
            b.Parameters["pa_medi"] = pa_medi;
            if (table == "pazienti")
            {
                b.Parameters["SyncPrescriptionsEnabled"] = SyncPrescriptionsEnabled.ToLower();
            }
            return_value = await sender.get_rowid_of_records_changed(b);
            list_codes = return_value.Codes;
        }
        #endregion REMOVE THE PATIENTS THAT AREN'T PART OF THE UT_EMETTE'S GETTONI

        logger.LogInformation($"{table} = {list_codes.Count} records to synchronize.");
        int count = 0;
        int CountDupPatBetweenDB = 0;
        int CountDupPatOnMem = 0;
        int count_total = list_codes.Count;
        view.count_records(count_total);
        // An empty change list returns false (no error) before any tokens or release times are
        // fetched.
        if (count_total == 0)
        {
            return false;
        }

        // Fetch the per-patient release times once for the whole list. Passing list_codes lets
        // get_time_rilascio filter the request when there are 150 codes or fewer.
        if (patients_time_rilascio == null && table == "pazienti")
        {
            patients_time_rilascio = await get_time_rilascio(type, "2", pa_medi, sender, receiver, list_codes);
        }

        List<string> list_rowid = new List<string>();
        Task<Box> task_emit_records_changed = null;
        string time_rilascio_pending = null;    // time of the batch whose reception is pending, for its tokens
        string[] array_rowid = list_codes.Keys.ToArray();
        count = 0;
        while (count < array_rowid.Length)
        {
            // Create records to transfer ( emit of patients send with their attachments ) these orders are executed in parallel
            list_rowid.Add(array_rowid[count++]);
            // Flush when count reaches a multiple of the batch size or the last row. Example: 120
            // rows with size 50 flush at 50, 100 and 120.
            if ((count % num_records_emit == 0) || (count >= count_total))
            {
                // Build bList to send to the other database 
                b.Codes.Clear(); b.Data.Clear();
                if (table == "pazienti")
                {
                    // Create the gettoni parameters to check if that records must be emitted
                    bool is_empty_data_attachments;                                                    // flag for certefied emptyness
                    foreach (string rowid in list_rowid)
                    {
                        // Patients with no stored release time are sent with an empty string.
                        if (patients_time_rilascio.ContainsKey(rowid))
                            b.Codes[rowid] = patients_time_rilascio[rowid];
                        else
                            b.Codes[rowid] = "";
                    }

                    // get time that initiate the emit of this group of patients
                    time_rilascio = (await sender.now_ts(new Box())).Parameters["now_ts"];
                    b.Parameters["SyncPrescriptionsEnabled"] = SyncPrescriptionsEnabled.ToLower();
                    b.Parameters["NoDelStory"] = (NoDelStory) ? "Yes" : "No";

                    // Emit of patients with Gettoni and records' attachments
                    // Emit, in order to be sure that i prepare just 
                    //   es: if i've to emit 400 Patients of which 150 have a preparation for the other 250 it have just Gettone in ut_emette, 
                    //   when i ask for a change i obtain 400 records but whith the others 250 emtpy of data_*
                    b.Parameters["NEWRRS_APPQUEUE_STATUS"] = NewRRS.Settings.global.NEWRRS_APPQUEUE_STATUS;

					// When this flag is on and neither side is ClientNewRRS, an empty
					// "attachments" parameter is added. The matching block below copies the
					// returned attachment paths into the local image folder.
					if (NewRRS.Settings.global.NEWRRS_ENABLED_SYNCHRO_ATT_MPA.ToLower() == "yes" && Tools.checkMPA() && sender.whoami() != "ClientNewRRS" && receiver.whoami() != "ClientNewRRS")
					{
						b.Parameters["attachments"] = "";
					}

					return_value = await sender.emit_patients(b);

                    // check MaxSizeExceed it could be the unique patient to return error or more of them so resize it
                    if (return_value.Parameters.ContainsKey("Error") && return_value.Parameters["Error"] == "MaxSizeExceed" || 
                        return_value.CalculateSize() >= global.MAXMESSAGESIZERGRPC && receiver.whoami() == "ClientNewRRS") // receiver.whoami() == "ClientNewRRS" is checked to avoide loopback send the same messagge inside local RRS server
                    {
                        // With a single patient the batch cannot shrink further. The reply falls
                        // through, any Error it carries is collected, and the loop goes on with
                        // the next rows.
                        if (b.Codes.Count == 1)
                        {
                            // report send feedback and and continue for continuity
                            logger.LogError($"One single patient {b.Codes} exceed maxsize {global.MAXMESSAGESIZERGRPC} size is {return_value.CalculateSize()} Sender: {sender.whoami()} Receiver: {receiver.whoami()}");
                        }
                        else
                        {
                            logger.LogInformation($"Sender: {sender.whoami()} Receiver: {receiver.whoami()} too many patients n° {num_records_emit}, set: {num_records_emit / 2} and try again.");
                            // Halve the batch and rewind count to the start of the failed batch so
                            // the same rows are emitted again. Example: a batch of 50 at count 100
                            // sets the size to 25 and count to 50, and the retry flushes at 75.
                            // The size stays at least 1 because this branch only runs with two or
                            // more codes. The first retried batch can be shorter than the new
                            // size, because the flush test is count modulo the size.
                            num_records_emit = b.Codes.Count / 2;
                            count -= b.Codes.Count;
                            list_rowid.Clear();
                            continue;
                        }
                    }
                    if (return_value.Parameters.ContainsKey("Error"))
                        updating_data_with_error.Add(return_value.Parameters["Error"]);

                    #region VerifyLocalAttachments
                    // SINCRO: pazienti attachments Client
                    //
                    // - If file !exist in ImgDir_Local then copy from ImgDir
                    // - If file exist the diff on ImgDir and ImgDir_Local
                    //
					if (NewRRS.Settings.global.NEWRRS_ENABLED_SYNCHRO_ATT_MPA.ToLower() == "yes" && return_value.Codes.Count > 0 && sender.whoami() != "ClientNewRRS" && receiver.whoami() != "ClientNewRRS")
					{
						VerifyLocalAttachments(return_value); // Client side
					}
					#endregion  VerifyLocalAttachments

					// Control for an empty Record for no Gettoni and no records_changed
					is_empty_data_attachments = true;
                    foreach (KeyValuePair<string, ByteString> data in return_value.Data)
                    {
                        // Payloads of 21 bytes or fewer count as empty, per the note beside it. If
                        // every payload in the batch is that small, the batch is skipped: no
                        // receive is started and no tipo 2 token is written for it.
                        if (data.Value.Length > 21)     // Records with Gettoni empty
                        {
                            is_empty_data_attachments = false;
                            break;
                        }
                    }
                    if (is_empty_data_attachments)
                    {
                        list_rowid.Clear();
                        logger.LogInformation($"{count} / {count_total} records, no data to emit for these patients");
                        view.set_value(count);
                        continue;
                    }

                    // Prepare the patients to the other database SNY
                    return_value.Parameters["SyncPrescriptionsEnabled"] = SyncPrescriptionsEnabled.ToLower();
                    return_value.Parameters["id_sincro"] = id_sincro;
                    return_value.Parameters["userid"] = pa_medi;

                    // Delete further codes imposed sender's side in order to ignore Gettoni and emit all the available data
                    return_value.Codes.Clear();
                    foreach (string item in b.Codes.Keys)
                    {
                        return_value.Codes[item] = b.Codes[item];
                    }

                    // Emit the patients to the other database RRS_receiver request is made
                    if (task_emit_records_changed != null)
                    {
                        // Wait for the emit complete ok, otherwise it'll block the receiver for
                        // others receptions request for 50 record == 1168 seconds
                        // others receptions request for 25 record == 17  seconds
                        // others receptions request for 10 record ==  6-7-8 seconds
                        // others receptions request for  1 record ==  2 seconds

                        Box return_value_received_records = await task_emit_records_changed;
                        if (return_value_received_records.Parameters.ContainsKey("Error"))
                            updating_data_with_error.Add(return_value_received_records.Parameters["Error"]);

                        CountDupPatOnMem += Convert.ToInt32(return_value_received_records.Parameters.ContainsKey("CountDupPatOnMem") ? return_value_received_records.Parameters["CountDupPatOnMem"] : "0");
                        CountDupPatBetweenDB += Convert.ToInt32(return_value_received_records.Parameters.ContainsKey("CountDupPatBetweenDB") ? return_value_received_records.Parameters["CountDupPatBetweenDB"] : "0");

                        // Send token of patients received without attachements ( it's done with the easy paradigm if token created other upadate the token )
                        return_value_received_records.Parameters.Clear();
                        return_value_received_records.Parameters["tipo"] = "2";
                        return_value_received_records.Parameters["origine"] = "E";
                        // The token belongs to the batch that just finished receiving, so it takes
                        // that batch's start time saved in time_rilascio_pending, not the time of
                        // the batch now being prepared.
                        return_value_received_records.Parameters["time_rilascio"] = time_rilascio_pending;
                        if (type != synchro_type.EMIT_ALL_WITH_GETTONI && !Settings.global.CHECK)
                        {
                            await sender.insert_tokens(return_value_received_records);
                        }
                    }
                    if (Settings.global.CHECK)
                    {
                        task_emit_records_changed = receiver.check_patients(return_value);
                    }
                    else
                    {
                        // Setting for pending emit to not update token ( 6 days gettone of synchro type's client with difference gettone means all for the other since 6 days )
                        if (type == synchro_type.EMIT_ALL_WITH_GETTONI)
                        {
                            // With NoToken set, the receiver is asked not to update tokens; the
                            // tipo 2 sender tokens are also skipped for this type.
                            return_value.Parameters["NoToken"] = "true";
                        }
                        if (type == synchro_type.EMIT_ALL_WITH_DUPLICATED)
                        {
                            return_value.Parameters["NotCheckDuplicated"] = "true";
                        }
                        task_emit_records_changed = receiver.received_patients(return_value);
                    }
                    // Keep this assignment after the receive has started. Moving it earlier would
                    // stamp the previous batch's token with the current batch's time.
                    time_rilascio_pending = time_rilascio;
                }
                else
                {
                    // Send the other tables
                    if (table != "user_opzioni" && table != "gettoni")
                    {
                        foreach (string rowid in list_rowid)
                        {
                            b.Codes[rowid] = "";
                        }
                    }
                    else
                    {
                        // With code and gettoni
                        foreach (string rowid in list_rowid)
                        {
                            // Only user_opzioni and gettoni carry their value from list_codes to
                            // the sender; other tables send codes with empty values.
                            b.Codes[rowid] = list_codes[rowid];
                        }
                    }
                    b.Parameters["table"] = table;
                    return_value = await sender.emit_table(b);
                    if (return_value.Parameters.ContainsKey("Error"))
                        updating_data_with_error.Add(return_value.Parameters["Error"]);
                    if (task_emit_records_changed != null)
                    {
                        // Wait for the emit complete ok, otherwise it'll block the receiver for
                        // others receptions request for 50 record == 1168 seconds
                        // others receptions request for 25 record == 17  seconds
                        // others receptions request for 10 record ==  6-7-8 seconds
                        // others receptions request for  1 record ==  2 seconds
                        Box return_value_received_records = await task_emit_records_changed;
                        if (return_value_received_records.Parameters.ContainsKey("Error"))
                            updating_data_with_error.Add(return_value_received_records.Parameters["Error"]);
                    }
                    return_value.Parameters["pa_medi"] = pa_medi;
                    if (Settings.global.CHECK)
                    {
                        task_emit_records_changed = receiver.check_table(return_value);
                    }
                    else
                    {
                        task_emit_records_changed = receiver.received_table(return_value);
                    }
                }
                logger.LogInformation($"{count} / {count_total} records");
                list_rowid.Clear();
                view.set_value(count);
            }
        }

        // Complete the latest request if there's something pending
        if (task_emit_records_changed != null)
        {
            // Drain the last in-flight receive. For patients, its counters and tipo 2 token are
            // handled here, because the loop only handles a reply when the next batch starts.
            return_value = await task_emit_records_changed;
            if (return_value.Parameters.ContainsKey("Error"))
                updating_data_with_error.Add(return_value.Parameters["Error"]);
            if (table == "pazienti" && !Settings.global.CHECK)
            {
                CountDupPatOnMem += Convert.ToInt32(return_value.Parameters.ContainsKey("CountDupPatOnMem") ? return_value.Parameters["CountDupPatOnMem"] : "0");
                CountDupPatBetweenDB += Convert.ToInt32(return_value.Parameters.ContainsKey("CountDupPatBetweenDB") ? return_value.Parameters["CountDupPatBetweenDB"] : "0");
                return_value.Parameters["tipo"] = "2";
                return_value.Parameters["origine"] = "E";
                return_value.Parameters["time_rilascio"] = time_rilascio_pending;
                if (type != synchro_type.EMIT_ALL_WITH_GETTONI)
                {
                    await sender.insert_tokens(return_value);
                }
            }
        }

        if (table == "pazienti" && !Settings.global.CHECK)
        {
            if (sender.whoami() != "ClientNewRRS")
            {
                // Totals go to the sender's and receiver's own loggers unless that side is
                // ClientNewRRS. count is every code walked, including skipped empty batches.
                sender.get_logger().LogInformation(string.Format("Total emit patients:{0}. Duplicated patients between databases: {1}.  Duplicated patients emitted: {2}", count, CountDupPatBetweenDB, CountDupPatOnMem));
                if (receiver.whoami() != "ClientNewRRS")
                {
                    receiver.get_logger().LogInformation(string.Format("Total received patients:{0}. Duplicated patients between databases: {1}.  Duplicated patients emitted: {2}", count, CountDupPatBetweenDB, CountDupPatOnMem));
                }
            }
            else
            {
                logger.LogInformation(string.Format("Total emit patients:{0}. Duplicated patients between databases: {1}.  Duplicated patients emitted: {2}", count, CountDupPatBetweenDB, CountDupPatOnMem));
            }
        }
        // True means at least one batch reported an Error; false covers both success and an empty
        // change list. Errors are collected rather than thrown, so the remaining batches are still
        // sent.
        return updating_data_with_error.Count > 0;
    }

    /// <summary>
    ///  Backup
    /// </summary>
    /// <param name="pa_medi"></param>
    /// <param name="table"></param>
    /// <param name="time_rilascio"></param>
    /// <param name="sender"></param>
    /// <param name="num_records_emit"></param>
    /// <param name="sPath"></param>
    /// <param name="list_codes"></param>
    /// <returns></returns>
    public async Task<Boolean> backuping_data(string pa_medi, string table, string time_rilascio, RRS sender, Int32 num_records_emit, string sPath, MapField<string, string> list_codes = null)
    {
        Box return_value; Box b = new Box();
        view.set_label_text(table);

        #region Make patients emitted
        List<string> updating_data_with_error = new List<string>();
        #endregion Make patients emitted

        #region REMOVE THE PATIENTS THAT AREN'T PART OF THE UT_EMETTE'S GETTONI
        if (list_codes == null)
        {
            b.Parameters["table"] = table;
            // The earliest time selects every row, so the backup is a full dump.
            b.Parameters["time_rilascio"] = "1800-01-01 00:00:00-00:00";     //for ( DUMP )
            b.Parameters["pa_medi"] = pa_medi;
            if (table == "pazienti")
            {
                b.Parameters["SyncPrescriptionsEnabled"] = "yes";        // for ( DUMP )
            }
            return_value = await sender.get_rowid_of_records_changed(b);
            list_codes = return_value.Codes;
        }
        #endregion REMOVE THE PATIENTS THAT AREN'T PART OF THE UT_EMETTE'S GETTONI

        logger.LogInformation(string.Format("{0} = {1} records to backup.", table, list_codes.Count));
        int count = 0;
        int count_total = list_codes.Count;
        view.count_records(count_total);
        if (count_total == 0)
        {
            return false;
        }

        List<string> list_rowid = new List<string>();
        Task task_backup = null;
        string[] array_rowid = list_codes.Keys.ToArray();
        count = 0;
        while (count < array_rowid.Length)
        {
            // Create records to transfer ( patients with attachments and others tables)
            list_rowid.Add(array_rowid[count++]);
            if ((count % num_records_emit == 0) || (count >= count_total))
            {
                // Build bList to send to the other database 
                b.Codes.Clear(); b.Data.Clear();
                if (table == "pazienti")
                {
                    // Create the gettoni parameters to check if that records must be emitted
                    foreach (string rowid in list_rowid)
                    {
                        b.Codes[rowid] = "";
                    }

                    // get time that initiate the emit of this group of patients
                    time_rilascio = (await sender.now_ts(new Box())).Parameters["now_ts"];
                    b.Parameters["SyncPrescriptionsEnabled"] = "yes";  //for ( DUMP )
                    b.Parameters["NoDelStory"] = "No";

                    // Emit of patients with Gettoni and records' attachments
                    // Emit of all the patients to maintain the naming of th whole set just for once
                    //   es: if i've to emit 400 Patients of which 150 have a preparation for the other 250 it have just Gettone in ut_emette, 
                    //   when i ask for a change i obtain 400 records but whith the others 250 emtpy of data_*
                    b.Parameters["NEWRRS_APPQUEUE_STATUS"] = NewRRS.Settings.global.NEWRRS_APPQUEUE_STATUS;
                    return_value = await sender.emit_patients(b);

                    // Keep the requested codes in the backup
                    foreach (string rowid in list_rowid)
                    {
                        // The requested codes are added back to the saved Box, so the backup keeps
                        // the full list for this batch.
                        return_value.Codes[rowid] = "";
                    }
                    return_value.Parameters["SyncPrescriptionsEnabled"] = "yes";

                    // check MaxSizeExceed it could be the unique patient to return error or more
                    if (return_value.Parameters.ContainsKey("Error") && return_value.Parameters["Error"] == "MaxSizeExceed" || 
                        return_value.CalculateSize() >= global.MAXMESSAGESIZERGRPC)
                    {
                        if (b.Codes.Count == 1)
                        {
                            // report send feedback and and continue for continuity
                            logger.LogError($"One single patient {b.Codes} exceed maxsize {global.MAXMESSAGESIZERGRPC} size is {return_value.CalculateSize()} Sender: {sender.whoami() }");
                        }
                        else
                        {
                            logger.LogInformation($"Sender: {sender.whoami()} too many patients n° {num_records_emit}, set: {num_records_emit / 2} and try again.");
                            num_records_emit = b.Codes.Count / 2;
                            count -= b.Codes.Count;
                            list_rowid.Clear();
                            continue;
                        }
                    }
                    if (return_value.Parameters.ContainsKey("Error"))
                        updating_data_with_error.Add(return_value.Parameters["Error"]);

                    // Control for an empty Record for no Gettoni and no records_changed
                    bool is_empty_data_attachments = true;
                    foreach (KeyValuePair<string, ByteString> data in return_value.Data)
                    {
                        if (data.Value.Length > 21)     // Records with Gettoni empty
                        {
                            is_empty_data_attachments = false;
                        }
                    }
                    if (is_empty_data_attachments)
                    {
                        list_rowid.Clear();
                        logger.LogInformation($"{count} / {count_total} records, no data to emit for these patients");
                        view.set_value(count);
                        continue;
                    }

                    // Modify reference for backup
                    if (task_backup != null)
                    {
                        // Only one file write runs at a time. The previous write finishes before
                        // the next starts.
                        await task_backup;
                    }
                    // The write task gets its own clone, so the userid it adds and the stream it
                    // writes do not depend on later batches.
                    Box ret = return_value.Clone();
                    // count is the running row total at the end of the batch, so names are unique
                    // per batch. Example: pazienti50.BKP, pazienti100.BKP.
                    string file_name = sPath + table + count.ToString() + ".BKP";
                    task_backup = Task.Run(() =>
                    {
                        using (Stream output = File.Create(file_name))
                        {
                            ret.Parameters["userid"] = pa_medi;
                            ret.WriteTo(output);
                        }
                        return;
                    });
                }
                else
                {
                    // Send the other tables
                    if (table != "user_opzioni" && table != "gettoni")
                    {
                        foreach (string rowid in list_rowid)
                        {
                            b.Codes[rowid] = "";
                        }
                    }
                    else
                    {
                        // With code and gettoni
                        foreach (string rowid in list_rowid)
                        {
                            b.Codes[rowid] = list_codes[rowid];
                        }
                    }

                    b.Parameters["table"] = table;
                    return_value = await sender.emit_table(b);

                    if (task_backup != null)
                    {
                        await task_backup;
                    }
                    Box ret = return_value.Clone();
                    string file_name = sPath + table + count.ToString() + ".BKP";
                    task_backup = Task.Run(() =>
                    {
                        using (Stream output = File.Create(file_name))
                        {
                            ret.Parameters["userid"] = pa_medi;
                            ret.WriteTo(output);
                        }
                        return;
                    });
                }
                logger.LogInformation($"{count} / {count_total} records");
                list_rowid.Clear();
                view.set_value(count);
            }
        }
        // Complete the latest request if there's something pending
        if (task_backup != null)
        {
            await task_backup;
        }

        return updating_data_with_error.Count > 0;
    }

    /// <summary>
    ///  restore
    /// </summary>
    /// <param name="table"></param>
    /// <param name="time_rilascio"></param>
    /// <param name="receiver"></param>
    /// <param name="num_records_emit"></param>
    /// <param name="sPath"></param>
    /// <returns></returns>
    public async Task<Boolean> restoring_data(string table, string time_rilascio, RRS receiver, Int32 num_records_emit, string sPath)
    {
        Box return_value;
        Task<Box> task_restore = null; Box b = new Box();
        view.set_label_text(table);

        int count = 0;
        int CountDupPatBetweenDB = 0;
        int CountDupPatOnMem = 0;
        DirectoryInfo d = new DirectoryInfo(sPath);
        // Files are ordered by creation time, not by name, because names sort wrongly. Example:
        // "pazienti100" sorts before "pazienti50".
        List<FileInfo> Files = d.GetFiles().Where(file => file.Name.StartsWith(table)).OrderBy(file => file.CreationTime).ToList();
        view.count_records(Files.Count);

        foreach (FileInfo file in Files)
        {
            using (FileStream inputFile = file.Open(FileMode.Open, FileAccess.Read))
            {
                b = Box.Parser.ParseFrom(inputFile);
            }

            if (table == "pazienti")
            {
                // Standard emit for all patients
                count++;
                if (task_restore != null)
                {
                    Box return_value_received_records = await task_restore;
                    // Here both counters must be present in the reply, otherwise the indexer
                    // throws.
                    CountDupPatOnMem += Convert.ToInt32(return_value_received_records.Parameters["CountDupPatOnMem"]);
                    CountDupPatBetweenDB += Convert.ToInt32(return_value_received_records.Parameters["CountDupPatBetweenDB"]);
                }
                // One restore request runs while the next file is read.
                task_restore = receiver.received_patients(b);
            }
            else
            {
                if (task_restore != null)
                {
                    await task_restore;
                }
                // Standard emit for delstory, users ecc...
                task_restore = receiver.received_table(b);
            }
            logger.LogInformation($"{count} records");
            view.set_value(count);
        }
        if (task_restore != null)
        {
            return_value = await task_restore;
        }
        // Returns false on every path; errors surface only as exceptions.
        return false;
    }
    #endregion Utils FUNCTIONS
}

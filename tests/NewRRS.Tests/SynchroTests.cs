/*
 * Runs whole synchronization commands through Run between the source and target databases, then
 * checks both databases and the logged messages. The commands include FULL, the EMIT_ variants,
 * GUEST, DELETE, BACKUP and RESTORE, the commands that list and fix duplicates, and portable mode.
 * Tests that change Settings.global put the defaults back in a finally block, so later tests see
 * the default values. The portable test also writes registry values under HKLM and removes them
 * again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using NewRRS;
using Xunit;

public class SynchroTests : DatabaseTest
{
    /// <summary>
    /// Both sides start with the same doctor, with equal userid and ut_cf, so every command finds
    /// the user on each database.
    /// </summary>
    public SynchroTests()
    {
        AddDoctor(Source, "0000001", "RSBGTE61G72U845T");
        AddDoctor(Target, "0000001", "RSBGTE61G72U845T");
    }

    [Fact]
    public async Task Full_copies_the_doctor_both_ways_and_the_next_run_sends_only_changed_patients()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        AddPatient(Source, "P002", "0000001", "VRDLCU75B03G999Y", "Verdi");
        AddPatient(Target, "T001", "0000001", "NRIPLA90A01G702X", "Neri");
        // Gives P001 the family F1 and gives 0000001 one row in each doctor-level table, so FULL
        // must copy each of them to the target.
        Exec(Source, @"UPDATE nos_002 SET cod_fam = 'F1' WHERE codice = 'P001';
                       INSERT INTO famiglie VALUES ('F1', 'P001', '0000001', now_ts(), now_ts());
                       INSERT INTO app_queue VALUES ('Q1', '50303031', '0000001', 'NEW', now_ts(), now_ts());
                       INSERT INTO ut_story VALUES ('U1', '0000001', 'storia', now_ts(), now_ts());
                       INSERT INTO agendae VALUES ('AE1', '0000001', 'agenda', now_ts(), now_ts());
                       INSERT INTO crossage VALUES ('CR1', '0000001', 'cross', now_ts(), now_ts());
                       INSERT INTO agenda VALUES ('A1', '0000001', 'P001', 'visita', now_ts(), now_ts());
                       INSERT INTO phone VALUES ('PH1', '0000001', 'Farmacia', now_ts(), now_ts());
                       INSERT INTO user_opzioni VALUES ('O1', '0000001', 'tema', 'chiaro', now_ts(), now_ts());");

        // FULL returns an empty string on this run.
        Assert.Equal("", await Run("FULL", "0000001"));

        // Patients travel both ways: P001 and P002 reach the target, and T001 reaches the source,
        // as the cart_terap check below confirms.
        Assert.Equal("P001,P002,T001", Scalar(Target, "SELECT string_agg(codice, ',' ORDER BY codice) FROM nos_002 WHERE pa_medi = '0000001'"));
        Assert.Equal("P001,P002,T001", Scalar(Source, "SELECT string_agg(codice, ',' ORDER BY codice) FROM cart_terap"));
        Assert.Equal("F1|Q1|U1|AE1|CR1|A1|PH1|O1", Scalar(Target, @"SELECT (SELECT cod_fam FROM famiglie) || '|' || (SELECT queue_id FROM app_queue) || '|' || (SELECT ust_id FROM ut_story) || '|' ||
                     (SELECT ae_id FROM agendae) || '|' || (SELECT cr_id FROM crossage) || '|' || (SELECT ag_id FROM agenda) || '|' || (SELECT ph_id FROM phone) || '|' || (SELECT uo_id FROM user_opzioni)"));
        // After the run the doctor carries the same id_sincro on both sides.
        Assert.Equal(Scalar(Source, "SELECT id_sincro FROM users WHERE userid = '0000001'"), Scalar(Target, "SELECT id_sincro FROM users WHERE userid = '0000001'"));

        // A change on the target after the first run reaches the source; the unchanged patients are not sent again.
        Exec(Target, "UPDATE cart_terap SET pb_code = 'CHANGED', data_upd = now_ts(), time_last = now_ts() WHERE codice = 'P002'");
        // A tipo 2 token with origine R marks, per patient, a receipt on that database.
        string tokens = "SELECT count(*) FROM gettoni WHERE tipo = '2' AND origine = 'R' AND info_id = ";
        Assert.Equal("1", Scalar(Target, tokens + "'P001'"));
        await Run("FULL", "0000001");
        // The target's change to P002 comes back to the source, and both P002 and T001 now have
        // receipts there.
        Assert.Equal("CHANGED", Scalar(Source, "SELECT pb_code FROM cart_terap WHERE codice = 'P002'"));
        Assert.Equal("1", Scalar(Source, tokens + "'P002'"));
        Assert.Equal("1", Scalar(Source, tokens + "'T001'"));
        // The target still holds exactly one receipt for P001, so the unchanged P001 was not sent
        // again.
        Assert.Equal("1", Scalar(Target, tokens + "'P001'"));
        Assert.Contains(Logger.Messages, m => m.Contains("last time_last Doctor emit ( token detected: ): 2"));
    }

    [Fact]
    public async Task A_family_change_of_a_synchronized_patient_is_sent_again()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        // The family row is dated 2026-01-01 and is linked to P001 through cod_fam F1.
        Exec(Source, "UPDATE nos_002 SET cod_fam = 'F1' WHERE codice = 'P001'; INSERT INTO famiglie VALUES ('F1', 'P001', '0000001', '2026-01-01', now_ts());");
        await Run("FULL", "0000001");

        // Both the family and the nos_002 row get new timestamps; the next EMIT_NO_UT_STORY must
        // carry the family's new userid to the target.
        Exec(Source, @"UPDATE famiglie SET userid = 'NEW', data_upd = now_ts(), time_last = now_ts();
                       UPDATE nos_002 SET email = 'a@b.it', data_upd = now_ts(), time_last = now_ts();");
        await Run("EMIT_NO_UT_STORY", "0000001");
        Assert.Equal("NEW", Scalar(Target, "SELECT userid FROM famiglie WHERE cod_fam = 'F1'"));
    }

    [Fact]
    public async Task Emit_no_ut_story_sends_patients_only_towards_the_target()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        AddPatient(Target, "T001", "0000001", "NRIPLA90A01G702X", "Neri");
        Exec(Source, "INSERT INTO ut_story VALUES ('U1', '0000001', 'storia', now_ts(), now_ts())");

        // EMIT_NO_UT_STORY sends from source to target only and leaves ut_story behind.
        await Run("EMIT_NO_UT_STORY", "0000001");

        Assert.Equal("1", Scalar(Target, "SELECT count(*) FROM pazienti WHERE codice = 'P001'"));
        Assert.Equal("0", Scalar(Target, "SELECT count(*) FROM ut_story"));
        Assert.Equal("0", Scalar(Source, "SELECT count(*) FROM pazienti WHERE codice = 'T001'"));
    }

    [Fact]
    public async Task Emit_all_with_gettoni_sends_the_tokens_and_writes_none()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        // A token of an earlier emission, origine E and tipo 2, already on the source.
        Exec(Source, "INSERT INTO gettoni VALUES ('OLD-TOKEN', 'E', '2', 'P001', '2026-01-01')");

        await Run("EMIT_ALL_WITH_GETTONI", "0000001");

        Assert.Equal("1", Scalar(Target, "SELECT count(*) FROM pazienti WHERE codice = 'P001'"));
        // The target ends up with exactly the old token and no new one, and the source still has
        // only its single token.
        Assert.Equal("OLD-TOKEN", Scalar(Target, "SELECT string_agg(gettone_id, ',') FROM gettoni"));
        Assert.Equal("1", Scalar(Source, "SELECT count(*) FROM gettoni"));
    }

    [Fact]
    public async Task Emit_all_with_duplicated_sends_duplicates_without_merging_them()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        // P009 shares P001's codice_fiscale; with this command both reach the target under their
        // own codes.
        AddPatient(Source, "P009", "0000001", "BNCNNA80E41D612Z");

        await Run("EMIT_ALL_WITH_DUPLICATED", "0000001");

        Assert.Equal("P001,P009", Scalar(Target, "SELECT string_agg(codice, ',' ORDER BY codice) FROM pazienti"));
    }

    [Fact]
    public async Task Duplicates_in_the_received_data_and_between_the_databases_are_merged()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        AddPatient(Source, "P009", "0000001", "BNCNNA80E41D612Z");
        // R2 exists only under P009, so finding it under P001 on the target shows that the clone's
        // rows moved to the master.
        Exec(Source, "INSERT INTO cart_terap VALUES ('P009', 'R2', 'ONLY-P009', now_ts(), now_ts())");
        AddPatient(Target, "T001", "0000001", "VRDLCU75B03G999Y", "Verdi");
        // P005 shares its codice_fiscale with T001, which exists only on the target, so a
        // duplicate also exists between the two databases.
        AddPatient(Source, "P005", "0000001", "VRDLCU75B03G999Y", "Verdi");

        await Run("EMIT_NO_UT_STORY", "0000001");

        // P009 is merged into P001 and P005 into T001, so the target keeps only P001 and T001.
        Assert.Equal("P001,T001", Scalar(Target, "SELECT string_agg(codice, ',' ORDER BY codice) FROM pazienti"));
        Assert.Equal("P001", Scalar(Target, "SELECT codice FROM cart_terap WHERE rowid = 'R2'"));
        // Each merge leaves a delstory row with tabella accorpa_pazienti that names the master in
        // accorpato_su.
        Assert.Equal("P001,T001", Scalar(Target, "SELECT string_agg(accorpato_su, ',' ORDER BY accorpato_su) FROM delstory WHERE tabella = 'accorpa_pazienti'"));
    }

    [Fact]
    public async Task A_patient_whose_code_another_doctor_owns_is_refused()
    {
        AddDoctor(Target, "0000002", "VRJOEQ98X68Z009V");
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        // On the target, code P001 belongs to doctor 0000002 and has the surname Altro.
        AddPatient(Target, "P001", "0000002", "BNCNNA80E41D612Z", "Altro");

        await Run("EMIT_NO_UT_STORY", "0000001");

        // The target row keeps its own surname, owner and pb_code, and no token is written for
        // P001.
        Assert.Equal("Altro|0000002|PB-P001", Scalar(Target, "SELECT cognome || '|' || pa_medi || '|' || pb_code FROM pazienti JOIN nos_002 USING (codice) JOIN cart_terap USING (codice)"));
        Assert.Equal("0", Scalar(Target, "SELECT count(*) FROM gettoni WHERE info_id = 'P001'"));
    }

    [Fact]
    public async Task A_patient_that_the_target_merged_into_another_gets_no_token()
    {
        AddPatient(Source, "P009", "0000001", "BNCNNA80E41D612Z");
        // The target's delstory records that P009 was merged into P001.
        Exec(Target, "INSERT INTO delstory VALUES ('DS9', '', 'accorpa_pazienti', 'P009', '0000001', 'P001', now_ts(), now_ts())");

        await Run("EMIT_NO_UT_STORY", "0000001");

        // P009 arrives as a patient row but gets no token.
        Assert.Equal("1|0", Scalar(Target, "SELECT (SELECT count(*) FROM pazienti WHERE codice = 'P009') || '|' || (SELECT count(*) FROM gettoni WHERE info_id = 'P009')"));
    }

    [Fact]
    public async Task Delstory_deletions_reach_the_other_side()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        // DS0 names rowid R0, which no cart_terap row has; the first FULL still copies the record
        // along with R2.
        Exec(Source, @"INSERT INTO cart_terap VALUES ('P001', 'R2', 'X', now_ts(), now_ts());
                       INSERT INTO delstory VALUES ('DS0', 'R0', 'cart_terap', 'P001', '0000001', NULL, now_ts(), now_ts());");
        await Run("FULL", "0000001");
        Assert.Equal("2", Scalar(Target, "SELECT count(*) FROM cart_terap"));

        // R2 is deleted and logged as DS1, so the next FULL must remove it from the target as
        // well.
        Exec(Source, @"DELETE FROM cart_terap WHERE rowid = 'R2';
                       INSERT INTO delstory VALUES ('DS1', 'R2', 'cart_terap', 'P001', '0000001', NULL, now_ts(), now_ts());");
        await Run("FULL", "0000001");

        Assert.Equal("R1", Scalar(Target, "SELECT string_agg(rowid, ',') FROM cart_terap"));
        Assert.Equal("DS0,DS1", Scalar(Target, "SELECT string_agg(ds_id, ',' ORDER BY ds_id) FROM delstory"));
    }

    [Fact]
    public async Task Check_mode_compares_in_several_batches_and_writes_nothing()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        AddPatient(Source, "P002", "0000001", "VRDLCU75B03G999Y", "Verdi");
        AddPatient(Target, "T001", "0000001", "NRIPLA90A01G702X", "Neri");
        AddPatient(Target, "T002", "0000001", "NRIPLA90A01G702X", "Neri");
        Exec(Source, "INSERT INTO phone VALUES ('PH1', '0000001', 'Farmacia', now_ts(), now_ts())");
        // CHECK mode with batches of one patient; the run must still return an empty string.
        Settings.global.CHECK = true;
        Settings.global.TOTAL_CONCURRENT_PATIENTS_EMIT = 1;
        try
        {
            Assert.Equal("", await Run("FULL", "0000001"));
        }
        finally
        {
            Settings.global.CHECK = false;
            Settings.global.TOTAL_CONCURRENT_PATIENTS_EMIT = 25;
        }

        // The target keeps its own two patients and gets no phone row and no token; the source
        // gets no token and no extra user.
        Assert.Equal("2|0|0", Scalar(Target, "SELECT (SELECT count(*) FROM pazienti) || '|' || (SELECT count(*) FROM phone) || '|' || (SELECT count(*) FROM gettoni)"));
        Assert.Equal("0|1", Scalar(Source, "SELECT (SELECT count(*) FROM gettoni) || '|' || (SELECT count(*) FROM users)"));
        // The comparison is logged per table, here 0 records to update and 1 to insert for phone.
        Assert.Contains(Logger.Messages, m => m.Contains("check_table phone: 0 records to update, 1 to insert"));
    }

    [Fact]
    public async Task Max_size_exceed_halves_the_batch()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        AddPatient(Source, "P002", "0000001", "VRDLCU75B03G999Y", "Verdi");
        Box one = new Box();
        one.Codes["P001"] = "";
        one.Parameters["SyncPrescriptionsEnabled"] = "yes";
        // The limit is 200 bytes above the size of a one-patient message, so the two-patient batch
        // exceeds it and has to be split.
        Settings.global.MAXMESSAGESIZERGRPC = (await Source.emit_patients(one)).CalculateSize() + 200;
        try
        {
            await Run("FULL", "0000001");
        }
        finally
        {
            Settings.global.MAXMESSAGESIZERGRPC = 4 * 1024 * 1024;
        }

        // The split is logged with "too many patients", and both patients still reach the target.
        Assert.Contains(Logger.Messages, m => m.Contains("too many patients"));
        Assert.Equal("P001,P002", Scalar(Target, "SELECT string_agg(codice, ',' ORDER BY codice) FROM pazienti"));
    }

    [Fact]
    public async Task A_single_patient_over_the_maximum_size_writes_no_token_and_is_sent_later()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        // A 100 byte limit is smaller than any one-patient message; prescriptions are off for this
        // run.
        Settings.global.MAXMESSAGESIZERGRPC = 100;
        Settings.global.DEFAULTSYNCPRESCRIPTIONSENABLED = "no";
        try
        {
            // The run still returns an empty string, but the patient is neither written nor given
            // a tipo 1 token.
            Assert.Equal("", await Run("EMIT_NO_UT_STORY", "0000001"));
        }
        finally
        {
            Settings.global.MAXMESSAGESIZERGRPC = 4 * 1024 * 1024;
            Settings.global.DEFAULTSYNCPRESCRIPTIONSENABLED = "yes";
        }
        Assert.Contains(Logger.Messages, m => m.Contains("One single patient"));
        Assert.Equal("0|0", Scalar(Target, "SELECT (SELECT count(*) FROM pazienti) || '|' || (SELECT count(*) FROM gettoni WHERE tipo = '1')"));

        // With the defaults back, the patient goes through on the next run, since no token marks
        // it as sent.
        await Run("EMIT_NO_UT_STORY", "0000001");
        Assert.Equal("1", Scalar(Target, "SELECT count(*) FROM pazienti"));
    }

    [Fact]
    public async Task Each_batch_of_patients_gets_tokens_of_its_own_emit_time()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        AddPatient(Source, "P002", "0000001", "VRDLCU75B03G999Y", "Verdi");
        // Batches of one patient; each batch's tokens get their own time_rilascio, so two distinct
        // times are expected.
        Settings.global.TOTAL_CONCURRENT_PATIENTS_EMIT = 1;
        try
        {
            await Run("EMIT_NO_UT_STORY", "0000001");
        }
        finally
        {
            Settings.global.TOTAL_CONCURRENT_PATIENTS_EMIT = 25;
        }

        Assert.Equal("2", Scalar(Source, "SELECT count(DISTINCT time_rilascio) FROM gettoni WHERE tipo = '2' AND origine = 'E'"));
    }

    [Fact]
    public async Task Guest_doctor_patients_are_synchronized_and_removed_with_delete()
    {
        // Guest doctor 0000002 exists only on the source, with one patient G001.
        AddDoctor(Source, "0000002", "SPHVAX91P31S198E");
        AddPatient(Source, "G001", "0000002", "NRIPLA90A01G702X", "Neri");

        // GUEST copies G001 to the target and keeps both the patient and the doctor on the source.
        await Run("GUEST", "0000002");
        Assert.Equal("1", Scalar(Target, "SELECT count(*) FROM cart_terap WHERE codice = 'G001'"));
        Assert.Equal("1|1", Scalar(Source, "SELECT (SELECT count(*) FROM nos_002 WHERE codice = 'G001') || '|' || (SELECT count(*) FROM users WHERE userid = '0000002')"));

        // With delete, the guest's patients, their rows and their tokens leave the source, while
        // the target keeps its copy.
        await Run("GUEST", "0000002", "delete");
        Assert.Equal("0|0|0", Scalar(Source, "SELECT (SELECT count(*) FROM pazienti) || '|' || (SELECT count(*) FROM cart_terap) || '|' || (SELECT count(*) FROM gettoni WHERE info_id = 'G001')"));
        Assert.Equal("1", Scalar(Target, "SELECT count(*) FROM pazienti WHERE codice = 'G001'"));
    }

    [Fact]
    public async Task Show_duplicated_patients_lists_them_and_changes_nothing()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        AddPatient(Source, "P003", "0000001", "BNCNNA80E41D612Z", "Bianchini");

        // The result gives the side and the number of duplicate patients; the log lists each one
        // with its fields separated by spaces.
        Assert.Equal("source: 2", await Run("SHOW_DUPLICATED_PATIENTS_ONLY_SOURCE", "0000001"));

        Assert.Contains(Logger.Messages, m => m.EndsWith("P003 Bianchini Anna 1980-05-01 Firenze BNCNNA80E41D612Z S"));
        // Both patients still belong to 0000001, so listing changed nothing.
        Assert.Equal("2", Scalar(Source, "SELECT count(*) FROM nos_002 WHERE pa_medi = '0000001'"));
    }

    [Fact]
    public async Task Fix_duplicated_patients_merges_the_clone_into_the_master()
    {
        AddPatient(Target, "P001", "0000001", "BNCNNA80E41D612Z");
        AddPatient(Target, "P003", "0000001", "BNCNNA80E41D612Z");
        Exec(Target, "INSERT INTO cart_terap VALUES ('P003', 'R7', 'FROM-P003', now_ts(), now_ts())");

        Assert.Equal("target: 2", await Run("FIX_DUPLICATED_PATIENTS_ONLY_TARGET", "0000001"));

        // The clone P003 is handed to 0000008, its R7 row moves to P001, the merge is recorded in
        // delstory, and no tipo 9 token is left.
        Assert.Equal("0000008", Scalar(Target, "SELECT pa_medi FROM nos_002 WHERE codice = 'P003'"));
        Assert.Equal("P001", Scalar(Target, "SELECT codice FROM cart_terap WHERE rowid = 'R7' AND codice = 'P001'"));
        Assert.Equal("P001", Scalar(Target, "SELECT accorpato_su FROM delstory WHERE tabella = 'accorpa_pazienti' AND codice = 'P003'"));
        Assert.Equal("0", Scalar(Target, "SELECT count(*) FROM gettoni WHERE tipo = '9'"));
    }

    [Fact]
    public async Task Delete_doctor_is_refused_while_the_doctor_has_patients()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        Exec(Source, "INSERT INTO user_opzioni VALUES ('O1', '0000001', 'tema', 'chiaro', now_ts(), now_ts())");

        // The first DELETE keeps the doctor, because P001 is still in nos_002.
        await Run("DELETE", "0000001");
        Assert.Equal("1", Scalar(Source, "SELECT count(*) FROM users WHERE userid = '0000001'"));

        Exec(Source, "DELETE FROM nos_002");
        // Once nos_002 is empty, DELETE removes the user together with its user_opzioni.
        await Run("DELETE", "0000001");
        Assert.Equal("0|0", Scalar(Source, "SELECT (SELECT count(*) FROM users) || '|' || (SELECT count(*) FROM user_opzioni)"));
    }

    [Fact]
    public async Task Backup_of_the_target_restores_into_the_source()
    {
        AddPatient(Target, "P001", "0000001", "BNCNNA80E41D612Z");
        AddPatient(Target, "P002", "0000001", "VRDLCU75B03G999Y", "Verdi");
        string folder = Path.Combine(Path.GetTempPath(), "newrrs_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // BACKUP returns the folder it wrote: one BKP file per table, each name ending in a
            // number.
            string backup = await Run("BACKUP", "0000001", folder);
            string[] files = Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(name => name).ToArray();
            Assert.Equal(new[] { "pazienti2.BKP", "users1.BKP" }, files);

            // Emptying users on the source shows that RESTORE recreates the doctor from the files.
            Exec(Source, "DELETE FROM users");
            Assert.Equal("", await Run("RESTORE", backup));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
        // The restore brings back the user, both nos_002 rows and both cart_terap rows.
        Assert.Equal("0000001|P001,P002|P001,P002", Scalar(Source, @"SELECT (SELECT userid FROM users) || '|' || (SELECT string_agg(codice, ',' ORDER BY codice) FROM nos_002) || '|' ||
                                                                   (SELECT string_agg(codice, ',' ORDER BY codice) FROM cart_terap)"));
    }

    [Fact]
    public async Task Portable_mode_copies_the_patients_attachments_to_the_local_folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "newrrs_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "img"));
        Directory.CreateDirectory(Path.Combine(folder, "local"));
        File.WriteAllText(Path.Combine(folder, "img", "scan1.jpg"), "image");
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        // An image row of P001 that names scan1.jpg, a file that exists only in the img folder.
        Exec(Source, "INSERT INTO cart_immagini VALUES ('P001', 'I1', 'cart_immagini', 'J', NULL, 0, 'scan1.jpg', now_ts(), now_ts())");
        // Portable mode is turned on through HKLM registry values, with ImgDir and ImgDir_Local
        // pointing at the two temporary folders; writing under HKLM needs the Windows registry and
        // administrator rights.
        RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Millennium-Teltaza");
        RegistryKey options = key.CreateSubKey("OPZIONI");
        key.SetValue("PRC_modalità_portatile", "yes");
        options.SetValue("ImgDir", Path.Combine(folder, "img") + "/");
        options.SetValue("ImgDir_Local", Path.Combine(folder, "local") + "/");
        Settings.global.NEWRRS_ENABLED_SYNCHRO_ATT_MPA = "yes";
        try
        {
            await Run("EMIT_NO_UT_STORY", "0000001");
            // After the run the file has been copied into the local folder with its content
            // unchanged.
            Assert.Equal("image", File.ReadAllText(Path.Combine(folder, "local", "scan1.jpg")));
        }
        finally
        {
            // The setting and the registry values are reset, so later tests run without portable
            // mode.
            Settings.global.NEWRRS_ENABLED_SYNCHRO_ATT_MPA = "no";
            key.DeleteValue("PRC_modalità_portatile");
            options.DeleteValue("ImgDir");
            options.DeleteValue("ImgDir_Local");
            Directory.Delete(folder, true);
        }
    }
}

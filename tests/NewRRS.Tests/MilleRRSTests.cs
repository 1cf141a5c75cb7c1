/*
 * Calls single MilleRRS operations directly, without Synchro: exporting and importing a user,
 * matching emitted against received tokens, download rights, doctor lists, patient emission and
 * receipt, and partner log messages. Each test fills rows with the DatabaseTest helpers and passes
 * a Box whose Parameters and Codes maps carry the request. It then checks the result in the
 * returned Box or with SQL on the database that was written.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NewRRS;
using Xunit;

public class MilleRRSTests : DatabaseTest
{
    /// <summary>
    /// Builds a user Box by hand: every text column holds its own name and every timestamp one
    /// fixed value, so set_user_data can be given a chosen pa_medi, ut_cf and data_upd.
    /// </summary>
    private static Box UserBox(string userid, string ut_cf, string data_upd)
    {
        Box b = new Box();
        foreach (string col in new[] { "nomeuser", "cognomeuser", "indirizzo", "citta", "nomepass", "parola", "mw_attivazione", "abilitazione" })
            b.Parameters[col] = col;
        foreach (string col in new[] { "time_last", "datapass", "datalog", "time_accesso" })
            b.Parameters[col] = "2026-01-01 10:00:00";
        b.Parameters["pa_medi"] = userid;
        b.Parameters["ut_cf"] = ut_cf;
        b.Parameters["data_upd"] = data_upd;
        b.Parameters["tipo_utente"] = "T";
        b.Parameters["codice_regionale"] = "REG";
        b.Parameters["ut_usl"] = "USL";
        b.Parameters["distretto_usl"] = "DIS";
        return b;
    }

    [Fact]
    public async Task Set_user_data_inserts_updates_and_refuses_a_new_user_with_another_users_ut_cf()
    {
        AddDoctor(Source, "0000001", "RSBGTE61G72U845T");
        Box user = await Source.get_user_data(new Box { Parameters = { { "pa_medi", "0000001" } } });
        await Target.set_user_data(user);
        Assert.Equal("Nome0000001|RSBGTE61G72U845T", Scalar(Target, "SELECT nomeuser || '|' || ut_cf FROM users"));
        // An unknown pa_medi yields a Box carrying an Error parameter instead of an exception.
        Assert.True((await Source.get_user_data(new Box { Parameters = { { "pa_medi", "9999999" } } })).Parameters.ContainsKey("Error"));

        // The same userid with data_upd 2026-06-01, later than the copied 2026-01-01, updates the
        // row; the regional fields and mw_attivazione must hold the values UserBox gave them.
        await Target.set_user_data(UserBox("0000001", "RSBGTE61G72U845T", "2026-06-01 10:00:00.000"));
        Assert.Equal("REG|USL|DIS|mw_attivazione", Scalar(Target, "SELECT codice_regionale || '|' || ut_usl || '|' || distretto_usl || '|' || mw_attivazione FROM users"));

        // A second userid that reuses ut_cf RSSMRA70A01D612X must throw, and the count check
        // confirms no row was added.
        await Assert.ThrowsAnyAsync<Exception>(() => Target.set_user_data(UserBox("0000002", "RSBGTE61G72U845T", "2026-06-01 10:00:00.000")));
        Assert.Equal("1", Scalar(Target, "SELECT count(*) FROM users"));
    }

    [Fact]
    public async Task Check_received_tokens_matches_the_received_tokens_and_lists_the_others()
    {
        // The source emitted (E) tokens A, B and C for doctor 0000001 with tipo 1, and K with tipo
        // 2 for patient P001; the target received (R) A, B and K.
        Exec(Source, @"INSERT INTO gettoni VALUES ('A', 'E', '1', '0000001', '2026-01-01 10:00:00'), ('B', 'E', '1', '0000001', '2026-02-01 10:00:00'),
                                                 ('C', 'E', '1', '0000001', '2026-03-01 10:00:00'), ('K', 'E', '2', 'P001', '2026-04-01 10:00:00');");
        Exec(Target, "INSERT INTO gettoni VALUES ('A', 'R', '1', '0000001', '2026-01-01'), ('B', 'R', '1', '0000001', '2026-02-01'), ('K', 'R', '2', 'P001', '2026-04-01')");
        Box request = new Box { Parameters = { { "tipo", "1" }, { "info_id", "0000001" } } };

        // The match is B, the latest token present on both sides, with its time shown to
        // milliseconds; C was emitted but never received, so it is listed quoted for removal.
        Box matched = await Target.check_received_tokens(await Source.get_emit_tokens(request));
        Assert.Equal("B|2026-02-01 10:00:00.000|'C'", matched.Parameters["gettone_id"] + "|" + matched.Parameters["time_rilascio"] + "|" + matched.Parameters["removed_tokens"]);

        matched.Parameters["tipo"] = "1";
        // Deleting with the matched Box removes only C; matched tokens and the tipo 2 token stay.
        await Source.delete_tokens(matched);
        Assert.Equal("A,B,K", Scalar(Source, "SELECT string_agg(gettone_id, ',' ORDER BY gettone_id) FROM gettoni"));

        // With the roles reversed no common token is found, and gettone_id carries the literal
        // Never synchro.
        Box never = await Source.check_received_tokens(await Target.get_emit_tokens(request));
        Assert.Equal("Never synchro", never.Parameters["gettone_id"]);

        // P001 is made a patient of 0000001 on the source before the tipo 2 request; the answer's
        // Codes then maps P001 to the time of token K.
        Exec(Source, "INSERT INTO pazienti (codice) VALUES ('P001'); INSERT INTO nos_002 (codice, pa_medi) VALUES ('P001', '0000001');");
        request.Parameters["tipo"] = "2";
        Box patients = await Target.check_received_tokens(await Source.get_emit_tokens(request));
        Assert.Equal("2026-04-01 10:00:00.000", patients.Codes["P001"]);
    }

    [Fact]
    public async Task Check_doctor_download_rights_follows_the_highest_authorization()
    {
        AddDoctor(Source, "0000001", "RSBGTE61G72U845T");
        // P1 grants 0000001 only 'titolare'; P2 also lists another doctor as 'collaboratori'; P3
        // grants 0000001 'esterni' with '0'.
        Exec(Source, @"INSERT INTO autorizzazioni VALUES ('P1', '0000001', 'titolare', '1'), ('P2', '0000001', 'titolare', '1'), ('P2', '0000002', 'collaboratori', '1'),
                                                       ('P3', '0000001', 'esterni', '0');");
        Func<string, string, Task<string>> rights = async (patient, doctor) =>
            (await Source.check_doctor_download_rights(new Box { Parameters = { { "patient_code", patient }, { "pa_medi", doctor } } })).Parameters["result"];

        // Expected: privacy for P1, ok for P2 and P3, and unknown_doctor for a doctor missing from
        // users.
        Assert.Equal("privacy", await rights("P1", "0000001"));
        Assert.Equal("ok", await rights("P2", "0000001"));
        Assert.Equal("ok", await rights("P3", "0000001"));
        Assert.Equal("unknown_doctor", await rights("P3", "0000005"));
    }

    [Fact]
    public async Task Get_list_doctors_plain_guest_and_network()
    {
        // The extra columns put 0000001 on network RETE1 and make 0000002 a guest on RETE1.
        AddDoctor(Source, "0000001", "CF1", ", accesso_pubblico", ", 'RETE1'");
        AddDoctor(Source, "0000002", "CF2", ", sono_ospite, accesso_pubblico", ", 'S', 'RETE1'");
        AddDoctor(Source, "0000003", "CF3");
        AddDoctor(Source, "0000004", "CF4");
        AddDoctor(Source, "0000008", "CF8");
        // Sorts the returned Parameters by key and joins them as key=value, so each assertion
        // compares the whole list at once.
        Func<Box, Task<string>> list = async b => string.Join(",", (await Source.get_list_doctors(b)).Parameters.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));

        // With no filter, only non-guest doctors are listed as surname and name; 0000002 (guest)
        // and 0000008 are left out.
        Assert.Equal("0000001=Cognome0000001 Nome0000001,0000003=Cognome0000003 Nome0000003,0000004=Cognome0000004 Nome0000004", await list(new Box()));
        Assert.Equal("0000002=Cognome0000002 Nome0000002", await list(new Box { Parameters = { { "sono_ospite", "S" } } }));
        // Network mode for 0000001 lists the doctors sharing its accesso_pubblico, each with that
        // value.
        Assert.Equal("0000001=RETE1,0000002=RETE1", await list(new Box { Parameters = { { "rete", "S" }, { "userid", "0000001" } } }));
        // 0000003 has no network value, so the doctors with an empty value are listed, 0000008
        // included.
        Assert.Equal("0000003=,0000004=,0000008=", await list(new Box { Parameters = { { "rete", "S" }, { "userid", "0000003" } } }));

        // Once users_accessi_pubblici exists, the network of 0000004 comes from that table: R2 is
        // shared only with 0000003.
        Exec(Source, @"CREATE TABLE users_accessi_pubblici (userid varchar, accesso_pubblico varchar);
                       INSERT INTO users_accessi_pubblici VALUES ('0000003', 'R2'), ('0000004', 'R2'), ('0000001', 'R3');");
        Assert.Equal("0000003=,0000004=", await list(new Box { Parameters = { { "rete", "S" }, { "userid", "0000004" } } }));
    }

    [Fact]
    public async Task Emit_patients_of_no_patient_leaves_no_transaction_open()
    {
        // The insert_tokens call and the count below then show that the connection still works and
        // the token is committed after an empty emit_patients.
        await Source.emit_patients(new Box());

        await Source.insert_tokens(new Box { Codes = { { "0000001", "T1" } }, Parameters = { { "tipo", "1" }, { "origine", "E" }, { "time_rilascio", "2026-01-01 10:00:00" } } });
        Assert.Equal("1", Scalar(Source, "SELECT count(*) FROM gettoni"));
    }

    [Fact]
    public async Task Received_patients_in_the_callers_transaction_fixes_the_clones_found_on_the_target()
    {
        AddPatient(Source, "P001", "0000001", "BNCNNA80E41D612Z");
        AddPatient(Target, "P001", "0000001", "BNCNNA80E41D612Z");
        // P003 has the same codice_fiscale as P001 on the target, so it is a clone of the patient
        // being received.
        AddPatient(Target, "P003", "0000001", "BNCNNA80E41D612Z");
        Box sent = await Source.emit_patients(new Box { Codes = { { "P001", "" } }, Parameters = { { "SyncPrescriptionsEnabled", "yes" } } });
        // The emitted Box is turned into a receive request by hand: an empty Codes entry, the
        // receiving doctor, prescriptions enabled and BeginTransaction.
        sent.Codes["P001"] = "";
        sent.Parameters["userid"] = "0000001";
        sent.Parameters["SyncPrescriptionsEnabled"] = "yes";
        sent.Parameters["BeginTransaction"] = "true";

        await Target.received_patients(sent);

        // The clone P003 ends up owned by doctor 0000008.
        Assert.Equal("0000008", Scalar(Target, "SELECT pa_medi FROM nos_002 WHERE codice = 'P003'"));
    }

    [Fact]
    public async Task Write_on_log_logs_the_partner_message_at_its_level()
    {
        // The level is given by name, and the logged entry shows that level, a [NewRRS] Partner
        // Message prefix, two empty bracket fields and the text.
        await Source.write_on_log(new Box { Parameters = { { "message", "hello" }, { "LogLevel", "Warning" } } });

        Assert.Contains("Warning [NewRRS] Partner Message [] [] hello", Logger.Messages);
    }
}

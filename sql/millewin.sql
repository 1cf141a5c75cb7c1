-- The Millewin tables that NewRRS reads and writes (columns as MillewinDB lists them).
CREATE OR REPLACE FUNCTION now_ts() RETURNS timestamp AS $$
    SELECT (now()::timestamptz AT TIME ZONE 'Europe/Rome')::timestamp;
$$ LANGUAGE sql STABLE;

CREATE TABLE users (
    userid varchar PRIMARY KEY,
    nomeuser varchar, cognomeuser varchar, codice_regionale varchar, indirizzo varchar, citta varchar,
    ut_cf varchar, ut_usl varchar, distretto_usl varchar, nomepass varchar, tipo_utente varchar, parola varchar,
    provvisoria_pwd varchar, mw_attivazione varchar, abilitazione varchar, rrs_attivazione varchar,
    sono_ospite varchar, accesso_pubblico varchar, id_sincro varchar, time_sincro timestamp,
    datapass timestamp, datalog timestamp, time_accesso timestamp,
    data_upd varchar, time_last timestamp
);

CREATE TABLE gettoni (
    gettone_id varchar PRIMARY KEY, origine varchar, tipo varchar, info_id varchar, time_rilascio timestamp
);

CREATE TABLE ut_story (ust_id varchar PRIMARY KEY, userid varchar, descrizione varchar, data_upd timestamp, time_last timestamp);
CREATE TABLE agendae (ae_id varchar PRIMARY KEY, userid varchar, descrizione varchar, data_upd timestamp, time_last timestamp);
CREATE TABLE crossage (cr_id varchar PRIMARY KEY, userid varchar, descrizione varchar, data_upd timestamp, time_last timestamp);
CREATE TABLE agenda (ag_id varchar PRIMARY KEY, userid varchar, codice varchar, descrizione varchar, data_upd timestamp, time_last timestamp);
CREATE TABLE phone (ph_id varchar PRIMARY KEY, userid varchar, nome varchar, data_upd timestamp, time_last timestamp);
CREATE TABLE user_opzioni (uo_id varchar PRIMARY KEY, userid varchar, opzione varchar, valore varchar, data_upd timestamp, time_last timestamp);

CREATE TABLE autorizzazioni (
    codice varchar, userid varchar, tipo varchar, attivata varchar, PRIMARY KEY (codice, userid)
);

CREATE TABLE famiglie (cod_fam varchar PRIMARY KEY, code_capo varchar, userid varchar, data_upd timestamp, time_last timestamp);

CREATE TABLE delstory (
    ds_id varchar PRIMARY KEY, riga_id varchar, tabella varchar, codice varchar, userid varchar, accorpato_su varchar,
    data_upd timestamp, time_last timestamp
);

CREATE TABLE pazienti (
    codice varchar PRIMARY KEY, cognome varchar, nome varchar, nascita date, comune_di_nascita varchar,
    codice_fiscale varchar, pa_convenzione varchar, data_upd timestamp, time_last timestamp
);

CREATE TABLE nos_002 (
    codice varchar PRIMARY KEY, pa_medi varchar, userid varchar, cod_fam varchar, pa_drevoca date,
    pa_ind varchar, pa_cit varchar, pa_cit_codice varchar, pa_cap varchar, pa_pro varchar, email varchar,
    tel_cell varchar, pa_tel varchar, data_upd timestamp, time_last timestamp
);

CREATE TABLE cart_immagini (
    codice varchar, rowid varchar, tabella varchar, tipo varchar, note varchar, numero integer, indirizzo varchar,
    data_upd timestamp, time_last timestamp, PRIMARY KEY (codice, rowid)
);
CREATE TABLE cart_certif (codice varchar, rowid varchar, ce_des varchar, pb_code varchar, data_upd timestamp, time_last timestamp, PRIMARY KEY (codice, rowid));
CREATE TABLE cart_terap (codice varchar, rowid varchar, pb_code varchar, data_upd timestamp, time_last timestamp, PRIMARY KEY (codice, rowid));
CREATE TABLE cart_accert (codice varchar, rowid varchar, pb_code varchar, data_upd timestamp, time_last timestamp, PRIMARY KEY (codice, rowid));
CREATE TABLE cart_riabil (codice varchar, rowid varchar, pb_code varchar, data_upd timestamp, time_last timestamp, PRIMARY KEY (codice, rowid));
CREATE TABLE cart_consig (codice varchar, rowid varchar, pb_code varchar, data_upd timestamp, time_last timestamp, PRIMARY KEY (codice, rowid));
CREATE TABLE cart_descriz (codice varchar, rowid varchar, pb_code varchar, data_upd timestamp, time_last timestamp, PRIMARY KEY (codice, rowid));
CREATE TABLE cart_problemi (codice varchar, rowid varchar, pb_code varchar, data_upd timestamp, time_last timestamp, PRIMARY KEY (codice, rowid));
CREATE TABLE cart_virtual (
    codice varchar, rowid varchar, userid varchar, data_open timestamp, virtual_id varchar, virtual_sub_id varchar,
    item_id varchar, valore varchar, data_upd timestamp, time_last timestamp, PRIMARY KEY (codice, rowid)
);
CREATE TABLE cart_impegnative (codice varchar, rowid varchar, descrizione varchar, data_upd timestamp, time_last timestamp, PRIMARY KEY (codice, rowid));
CREATE TABLE cart_righe_impegnative (codice varchar, rowid varchar, rowid_imp varchar, data_upd timestamp, time_last timestamp, PRIMARY KEY (codice, rowid));

-- patient_id is the patient's code in hexadecimal.
CREATE TABLE app_queue (
    queue_id varchar PRIMARY KEY, patient_id varchar, receiver_id varchar, status varchar, date_upd timestamp, time_last timestamp
);

/*
 * Table metadata for the synchronization, kept in static tables. The singleton returned by
 * GetIstance reads them for callers: the ordered patient-table list, column lists, temporary-table
 * DDL and primary keys. A caller can walk get_List_Sincro_Tables and, for each name, fetch its
 * column list, build a work copy of the table and look up its key columns. Tables missing from
 * keys fall back to the composite key codice, rowid.
 */
using System.Collections.Generic;
using System.Linq;

// Metadata of the Millewin tables that NewRRS synchronizes; the tables are in sql/millewin.sql.
public class MillewinDB
{
    private static MillewinDB istance;

    public static MillewinDB GetIstance()
    {
        // The instance is created on the first call and that same object is returned afterwards;
        // it has no fields of its own, so every instance method reads the shared static tables.
        if (istance == null)
            istance = new MillewinDB();
        return istance;
    }

    public static class token
    {
        /// <summary>
        /// Keys are digit strings rather than ints, so a lookup must pass the code as text, such as
        /// "1" rather than 1; there are no entries for "7" or "8".
        /// </summary>
        public static readonly Dictionary<string, string> TokeName = new Dictionary<string, string>
        {
            { "0", "delstory" }, { "1", "pazienti" }, { "2", "paz_agg" }, { "3", "ut_story" },
            { "4", "agendae" }, { "5", "phone" }, { "6", "user_opzioni" }, { "9", "SYNCHRONIZE" },
        };
    }

    // The patient tables, in the order that received_patients handles them.
    private static readonly string[] sincro_tables =
    {
        "famiglie", "delstory", "pazienti", "nos_002", "cart_immagini", "cart_certif", "cart_terap", "cart_accert",
        "cart_riabil", "cart_consig", "cart_descriz", "cart_problemi", "cart_virtual", "cart_impegnative",
        "cart_righe_impegnative", "app_queue",
    };

    /// <summary>
    /// Each value is a comma-separated list with no spaces, ready to put in a SELECT or INSERT
    /// column list. Every name in sincro_tables has an entry, and the user-side tables such as
    /// users and gettoni are also listed here.
    /// </summary>
    private static readonly Dictionary<string, string> columns = new Dictionary<string, string>
    {
        { "famiglie", "cod_fam,code_capo,userid,data_upd,time_last" },
        { "delstory", "ds_id,riga_id,tabella,codice,userid,accorpato_su,data_upd,time_last" },
        { "pazienti", "codice,cognome,nome,nascita,comune_di_nascita,codice_fiscale,pa_convenzione,data_upd,time_last" },
        { "nos_002", "codice,pa_medi,userid,cod_fam,pa_drevoca,pa_ind,pa_cit,pa_cit_codice,pa_cap,pa_pro,email,tel_cell,pa_tel,data_upd,time_last" },
        { "cart_immagini", "codice,rowid,tabella,tipo,note,numero,indirizzo,data_upd,time_last" },
        { "cart_certif", "codice,rowid,ce_des,pb_code,data_upd,time_last" },
        { "cart_terap", "codice,rowid,pb_code,data_upd,time_last" },
        { "cart_accert", "codice,rowid,pb_code,data_upd,time_last" },
        { "cart_riabil", "codice,rowid,pb_code,data_upd,time_last" },
        { "cart_consig", "codice,rowid,pb_code,data_upd,time_last" },
        { "cart_descriz", "codice,rowid,pb_code,data_upd,time_last" },
        { "cart_problemi", "codice,rowid,pb_code,data_upd,time_last" },
        { "cart_virtual", "codice,rowid,userid,data_open,virtual_id,virtual_sub_id,item_id,valore,data_upd,time_last" },
        { "cart_impegnative", "codice,rowid,descrizione,data_upd,time_last" },
        { "cart_righe_impegnative", "codice,rowid,rowid_imp,data_upd,time_last" },
        { "app_queue", "queue_id,patient_id,receiver_id,status,date_upd,time_last" },
        { "users", "userid,nomeuser,cognomeuser,codice_regionale,indirizzo,citta,ut_cf,ut_usl,distretto_usl,nomepass,tipo_utente,parola,provvisoria_pwd,mw_attivazione,abilitazione,rrs_attivazione,sono_ospite,accesso_pubblico,datapass,datalog,time_accesso,data_upd,time_last" },
        { "gettoni", "gettone_id,origine,tipo,info_id,time_rilascio" },
        { "ut_story", "ust_id,userid,descrizione,data_upd,time_last" },
        { "agendae", "ae_id,userid,descrizione,data_upd,time_last" },
        { "crossage", "cr_id,userid,descrizione,data_upd,time_last" },
        { "agenda", "ag_id,userid,codice,descrizione,data_upd,time_last" },
        { "phone", "ph_id,userid,nome,data_upd,time_last" },
        { "user_opzioni", "uo_id,userid,opzione,valore,data_upd,time_last" },
    };

    // Primary keys: the patient tables start with codice, then rowid where there is one.
    private static readonly Dictionary<string, string[]> keys = new Dictionary<string, string[]>
    {
        { "famiglie", new[] { "cod_fam" } }, { "delstory", new[] { "ds_id" } }, { "pazienti", new[] { "codice" } },
        { "nos_002", new[] { "codice" } }, { "app_queue", new[] { "queue_id" } }, { "users", new[] { "userid" } },
        { "gettoni", new[] { "gettone_id" } }, { "ut_story", new[] { "ust_id" } }, { "agendae", new[] { "ae_id" } },
        { "crossage", new[] { "cr_id" } }, { "agenda", new[] { "ag_id" } }, { "phone", new[] { "ph_id" } },
        { "user_opzioni", new[] { "uo_id" } },
    };

    public string[] get_List_Sincro_Tables()
    {
        // Returns a copy, so a caller that sorts or overwrites its array cannot change the order
        // shared by every other caller.
        return (string[])sincro_tables.Clone();
    }

    public string get_DDL_Columns(string table)
    {
        // An unknown table gives an empty string rather than null or an exception, so callers must
        // check for "" before building a query from it.
        return columns.TryGetValue(table, out string list) ? list : "";
    }

    public string get_DDL_PostgresTemporary(string table)
    {
        // For "pazienti" this gives "DROP TABLE IF EXISTS pazienti_memory; CREATE TEMPORARY TABLE
        // pazienti_memory (LIKE pazienti INCLUDING DEFAULTS INCLUDING INDEXES);". Dropping first
        // lets the same session build the copy again without failing on an existing name, and the
        // copy takes the source table's defaults and indexes.
        return $"DROP TABLE IF EXISTS {table}_memory; CREATE TEMPORARY TABLE {table}_memory (LIKE {table} INCLUDING DEFAULTS INCLUDING INDEXES);";
    }

    public string[] get_Table_Keys(string table)
    {
        // For a listed table this returns the array stored in keys, so callers must not write into
        // it. Any other name, whether a cart_ table or an unknown one, gets a new { "codice",
        // "rowid" }.
        return keys.TryGetValue(table, out string[] key) ? key : new[] { "codice", "rowid" };
    }

    public bool CeckColumnInPrimaryKeys(string table, string column)
    {
        // The match is case-sensitive and goes through get_Table_Keys, so ("cart_terap", "rowid")
        // is true through the fallback, while ("pazienti", "rowid") is false.
        return get_Table_Keys(table).Contains(column);
    }
}

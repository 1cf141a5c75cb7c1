namespace NewRRS
{
    public class NewRRS_Settings
    {
        // CHECK mode: the synchronization compares the two databases and writes nothing.
        public bool CHECK = false;
        // When set, the time used instead of the tokens' time_rilascio.
        public string TIME_RILASCIO = null;
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes; a batch of patients whose message exceeds it is
        /// halved.
        /// </summary>
        public int MAXMESSAGESIZERGRPC = 4 * 1024 * 1024;
        public int MAX_SYNCHRO_TIMING_MINUTES = 60;
        // Seconds allowed between the clocks of source and target.
        public int MAX_DIFFERENCE_TIMING = 300;
        /// <summary>
        /// Patients sent per batch; the tests lower it to 1 to force several batches.
        /// </summary>
        public int TOTAL_CONCURRENT_PATIENTS_EMIT = 25;
        public int TOTAL_CONCURRENT_RECORDS_EMIT = 500;
        public string DEFAULTSYNCPRESCRIPTIONSENABLED = "yes";
        // SQL condition on app_queue: the prescriptions that are synchronized.
        public string NEWRRS_APPQUEUE_STATUS = "coalesce(status, '') <> 'DELETED'";
        public string NEWRRS_ENABLED_SYNCHRO_ATT_MPA = "no";
        public string NEWRRS_INTERVAL_TOKENS_DELETE = "";
        // Credentials of the developer account 0000008 (owner of the merged patients) that the synchronization writes.
        public string DEVELOP_NOMEPASS = "develop";
        public string DEVELOP_PAROLA = "sylenor";
    }
}

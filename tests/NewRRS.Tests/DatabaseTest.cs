/*
 * Gives every test a pair of fresh PostgreSQL databases loaded from sql/millewin.sql, wrapped as
 * the source and target MilleRRS, plus one Synchro that shares the test's TestLogger. Subclass
 * tests fill the databases with AddDoctor, AddPatient and Exec, start a command through Run, and
 * read results back with Scalar or from Logger.Messages. Dispose closes both connections and then
 * drops every database the test created. Test parallelization is off for the assembly, so tests
 * that change Settings.global never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets a source and a target database made from sql/millewin.sql, dropped at its end.
// The server comes from NEWRRS_TEST_PG (a connection string without Database).
public abstract class DatabaseTest : IDisposable
{
    /// <summary>
    /// Without NEWRRS_TEST_PG a local server on port 55432 is used; each connection appends its own
    /// Database key.
    /// </summary>
    private static readonly string server = Environment.GetEnvironmentVariable("NEWRRS_TEST_PG") ?? "Host=localhost;Port=55432;Username=postgres";
    /// <summary>
    /// Every database NewDatabase created, so that Dispose can drop all of them, including extra
    /// ones a test makes.
    /// </summary>
    private readonly List<string> databases = new List<string>();
    protected readonly TestLogger Logger = new TestLogger();
    protected readonly MilleRRS Source;
    protected readonly MilleRRS Target;
    protected readonly Synchro Synchro;

    protected DatabaseTest()
    {
        Source = NewDatabase();
        Target = NewDatabase();
        Synchro = new Synchro(Logger, new ConsoleView());
    }

    protected MilleRRS NewDatabase()
    {
        // The suffix is the first 16 of the Guid's 32 hex digits, so names are unique across tests
        // and runs.
        string name = "newrrs_" + Guid.NewGuid().ToString("N").Substring(0, 16);
        Admin("CREATE DATABASE " + name);
        databases.Add(name);
        // Pooling is off, so closing the connection really ends its server session before the
        // database is dropped.
        MilleRRS rrs = new MilleRRS(server + ";Pooling=false;Database=" + name, Logger);
        Exec(rrs, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", "millewin.sql")));
        return rrs;
    }

    private static void Admin(string sql)
    {
        // Admin statements run on the postgres database, because PostgreSQL cannot drop the
        // database a session is connected to.
        using (var connection = new NpgsqlConnection(server + ";Pooling=false;Database=postgres"))
        {
            connection.Open();
            new NpgsqlCommand(sql, connection).ExecuteNonQuery();
        }
    }

    public void Dispose()
    {
        // Own connections are closed first; WITH (FORCE) then ends any other sessions still open
        // on each database.
        Source.connection.Close();
        Target.connection.Close();
        foreach (string name in databases)
            Admin("DROP DATABASE IF EXISTS " + name + " WITH (FORCE)");
    }

    protected static void Exec(MilleRRS rrs, string sql)
    {
        new NpgsqlCommand(sql, rrs.connection).ExecuteNonQuery();
    }

    protected static string Scalar(MilleRRS rrs, string sql)
    {
        return Convert.ToString(new NpgsqlCommand(sql, rrs.connection).ExecuteScalar());
    }

    protected static void AddDoctor(MilleRRS rrs, string userid, string ut_cf, string extra_columns = "", string extra_values = "")
    {
        // Arguments are pasted into the SQL text, so they must not contain quotes; extra_columns
        // and extra_values each start with a comma, e.g. ", accesso_pubblico" with ", 'RETE1'".
        Exec(rrs, $@"INSERT INTO users (userid, nomeuser, cognomeuser, ut_cf, tipo_utente, data_upd, time_last, datapass, datalog, time_accesso{extra_columns})
                     VALUES ('{userid}', 'Nome{userid}', 'Cognome{userid}', '{ut_cf}', 'T', '2026-01-01 10:00:00', now_ts(), now_ts(), now_ts(), now_ts(){extra_values})");
    }

    // A patient of the doctor with one cart_terap row (rowid R1).
    protected static void AddPatient(MilleRRS rrs, string codice, string pa_medi, string codice_fiscale, string cognome = "Bianchi")
    {
        // The pazienti and cart_terap inserts depend on the column order in millewin.sql, and
        // nos_002 gets the doctor both as pa_medi and as userid.
        Exec(rrs, $@"INSERT INTO pazienti VALUES ('{codice}', '{cognome}', 'Anna', '1980-05-01', 'Firenze', '{codice_fiscale}', 'S', now_ts(), now_ts());
                     INSERT INTO nos_002 (codice, pa_medi, userid, data_upd, time_last) VALUES ('{codice}', '{pa_medi}', '{pa_medi}', now_ts(), now_ts());
                     INSERT INTO cart_terap VALUES ('{codice}', 'R1', 'PB-{codice}', now_ts(), now_ts());");
    }

    /// <summary>
    /// args are the command name followed by its operands, e.g. "FULL", "0000001".
    /// </summary>
    protected Task<string> Run(params string[] args)
    {
        return Program.Run(Synchro, Source, Target, args);
    }
}

public class TestLogger : ILogger
{
    /// <summary>
    /// Each entry is the level name, a space and the formatted text; the lock serializes writers
    /// that log at the same time.
    /// </summary>
    public readonly List<string> Messages = new List<string>();

    public IDisposable BeginScope<TState>(TState state) => null;

    /// <summary>
    /// Debug and Trace are reported as disabled, but Log still records whatever it is given.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        lock (Messages)
            Messages.Add(logLevel + " " + formatter(state, exception));
    }
}

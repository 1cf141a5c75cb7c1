/*
 * The base class for one side of a synchronization, with each operation as an abstract method that
 * takes a Box and returns a Box asynchronously. Subclasses supply whoami and must set _logger
 * before any logging helper runs. Each helper prefixes the message with the whoami name in
 * brackets, so both sides can write to one log and stay apart.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NewRRS;

// One end of a synchronization: every operation takes a Box and returns one.
public abstract class RRS
{
    /// <summary>
    /// Nothing in this class assigns it, so a subclass has to set it, usually in its constructor.
    /// </summary>
    protected ILogger _logger;

    /// <summary>
    /// UserId and IP start as empty strings rather than null, so they can be concatenated or
    /// compared without null checks.
    /// </summary>
    public string UserId { get; set; } = "";
    public string IP { get; set; } = "";

    public abstract string whoami();

    public ILogger get_logger()
    {
        return _logger;
    }

    public abstract Task<Box> now_ts(Box b);
    public abstract Task<Box> get_user_data(Box b);
    public abstract Task<Box> set_user_data(Box b);
    public abstract Task<Box> check_doctor_download_rights(Box b);
    public abstract Task<Box> delete_doctor(Box b);
    public abstract Task<Box> get_list_doctors(Box b);
    public abstract Task<Box> get_id_sincro(Box b);
    public abstract Task<Box> write_id_sincro(Box b);
    public abstract Task<Box> insert_tokens(Box b);
    public abstract Task<Box> delete_tokens(Box b);
    public abstract Task<Box> get_emit_tokens(Box b);
    public abstract Task<Box> check_received_tokens(Box b);
    public abstract Task<Box> get_rowid_of_records_changed(Box b);
    public abstract Task<Box> emit_table(Box b);
    public abstract Task<Box> received_table(Box b);
    public abstract Task<Box> check_table(Box b);
    public abstract Task<Box> emit_patients(Box b);
    public abstract Task<Box> received_patients(Box b);
    public abstract Task<Box> check_patients(Box b);
    public abstract Task<Box> delete_patients(Box b);
    public abstract Task<Box> get_code_cloned_patients(Box b);
    public abstract Task<Box> fix_cloned_patients(Box b);
    public abstract Task<Box> write_on_log(Box b);

    protected void LogError(string message)
    {
        _logger.LogError("[" + whoami() + "] " + message);
    }

    protected void LogDebug(string message)
    {
        _logger.LogDebug("[" + whoami() + "] " + message);
    }

    protected void LogInformation(string message)
    {
        _logger.LogInformation("[" + whoami() + "] " + message);
    }

    /// <summary>
    /// Writes a single error entry that spans three lines, for example "[X] f: msg", then "Query:
    /// q", then "Stack: s", so the failing query is kept beside the stack trace.
    /// </summary>
    protected void LogMultiLineError(string function, string message, string query, string stack)
    {
        _logger.LogError("[" + whoami() + "] " + function + ": " + message + "\nQuery: " + query + "\nStack: " + stack);
    }
}

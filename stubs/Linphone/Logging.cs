// Stand-in for the Linphone SDK (see README): the process-wide logging service, which hands each
// message of the stand-in core to the listener the program sets.
namespace Linphone;

public sealed class LoggingServiceListener
{
    public Action<LoggingService, string, LogLevel, string>? OnLogMessageWritten { get; set; }
}

public sealed class LoggingService
{
    private LoggingService() { }

    public static LoggingService Instance { get; } = new();

    public LogLevel LogLevel { get; set; } = LogLevel.Message;

    public LoggingServiceListener Listener { get; } = new();

    /// <summary>Messages below <see cref="LogLevel"/> are dropped.</summary>
    internal void Write(LogLevel level, string message)
    {
        if (level >= LogLevel) Listener.OnLogMessageWritten?.Invoke(this, "liblinphone", level, message);
    }
}

public sealed class LinphoneException : Exception
{
    public LinphoneException(string message) : base(message) { }
}

using JalvoTia.Core.Services;

namespace JalvoTia.Sip.Linphone;

// Inside this namespace a bare "Linphone" means JalvoTia.Sip.Linphone; the alias names the SDK.
using Linphone = global::Linphone;

/// <summary>
/// Writes the SDK's log messages to a daily file in the log folder, masked by LogSanitizer (with
/// the known secrets read at each message). The SDK may log from its own threads, so writes are
/// serialized.
/// </summary>
public sealed class LinphoneFileLogger : IDisposable
{
    private readonly object _gate = new();
    private readonly Func<IEnumerable<string>> _knownSecrets;
    private StreamWriter? _writer;

    public LinphoneFileLogger(string logDirectory, Func<IEnumerable<string>> knownSecrets)
    {
        _knownSecrets = knownSecrets;
        Directory.CreateDirectory(logDirectory);
        var file = Path.Combine(logDirectory, $"sip-{DateTime.Now:yyyyMMdd}.log");
        _writer = new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }

    /// <summary>Fits LoggingService's listener (OnLogMessageWritten).</summary>
    public void OnLog(Linphone.LoggingService service, string domain, Linphone.LogLevel level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {domain}: {LogSanitizer.Sanitize(message, _knownSecrets())}";
        lock (_gate) _writer?.WriteLine(line);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}

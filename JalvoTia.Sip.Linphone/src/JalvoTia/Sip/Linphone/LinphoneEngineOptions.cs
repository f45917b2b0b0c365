namespace JalvoTia.Sip.Linphone;

// Inside this namespace a bare "Linphone" means JalvoTia.Sip.Linphone; the alias names the SDK.
using Linphone = global::Linphone;

/// <summary>
/// Where the engine keeps the SDK's data and logs, and how it introduces itself.
/// </summary>
public sealed record LinphoneEngineOptions
{
    public string DataDirectory { get; init; } = "";
    public string LogDirectory { get; init; } = "";
    public string UserAgentVersion { get; init; } = "";
    /// <summary>Folder holding the SDK's share/ and lib/ resources; the app's own by default.</summary>
    public string AppBaseDirectory { get; init; } = AppContext.BaseDirectory;
    public string UserAgentName { get; init; } = "JalvoTia Softphone";
    public Linphone.LogLevel LogLevel { get; init; } = Linphone.LogLevel.Message;
    /// <summary>The same limit CallSessionManager uses by default.</summary>
    public int MaxCalls { get; init; } = 8;
}

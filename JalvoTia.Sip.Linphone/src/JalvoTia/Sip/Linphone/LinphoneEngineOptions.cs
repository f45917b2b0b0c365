using LSPD = Linphone;

namespace JalvoTia.Sip.Linphone;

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
    public LSPD.LogLevel LogLevel { get; init; } = LSPD.LogLevel.Message;
    /// <summary>The same limit CallSessionManager uses by default.</summary>
    public int MaxCalls { get; init; } = 8;
}

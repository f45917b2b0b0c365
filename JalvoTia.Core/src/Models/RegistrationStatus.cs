namespace JalvoTia.Core.Models;

/// <summary>
/// Two separate error states split failed credentials from failed connections.
/// </summary>
public enum RegistrationStatus
{
    Disconnected,
    Registering,
    Connected,
    AuthenticationError,
    ConnectionError,
    /// <summary>Automatic registration is turned off; the user registers on demand.</summary>
    Manual,
}

// Stand-in for the Linphone SDK (see README): the SDK enums that JalvoTia.Sip.Linphone/src/Linphone lacks,
// with only the members the engine, its mapping and this stand-in use.
namespace Linphone;

public enum LogLevel
{
    Debug,
    Message,
    Warning,
    Error,
}

public enum MediaEncryption
{
    None,
    SRTP,
    ZRTP,
}

public enum TransportType
{
    Udp,
    Tcp,
    Tls,
}

public enum RegistrationState
{
    None,
    Progress,
    Ok,
    Cleared,
    Failed,
}

public enum Reason
{
    None,
    IOError,
    Busy,
    Declined,
    NotFound,
    NotAnswered,
    Unauthorized,
    Forbidden,
    Transferred,
}

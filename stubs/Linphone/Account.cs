// Stand-in for the Linphone SDK (see README): a SIP account whose registration advances one step
// each time the core iterates, as the registrar's answers would arrive.
using System.Security.Cryptography;
using System.Text;

namespace Linphone;

public sealed class AccountParams
{
    public Address? IdentityAddress { get; set; }
    public Address? ServerAddress { get; set; }
    public TransportType Transport { get; set; }
    public int Expires { get; set; } = 3600;
    public bool RegisterEnabled { get; set; } = true;
    public bool PublishEnabled { get; set; }
    public IEnumerable<Address> RoutesAddresses { get; set; } = [];
    public NatPolicy? NatPolicy { get; set; }

    public AccountParams Clone() => (AccountParams)MemberwiseClone();
}

public sealed class NatPolicy
{
    public string? StunServer { get; set; }
    public bool StunEnabled { get; set; }
    public bool IceEnabled { get; set; }
}

public sealed class Transports
{
    public int UdpPort { get; set; }
    public int TcpPort { get; set; }
    public int TlsPort { get; set; }
    public int DtlsPort { get; set; }
}

public sealed class ErrorInfo
{
    internal ErrorInfo(Reason reason, int protocolCode, string phrase)
    {
        Reason = reason;
        ProtocolCode = protocolCode;
        Phrase = phrase;
    }

    internal Reason Reason { get; }
    public int ProtocolCode { get; }
    public string Phrase { get; }
}

public sealed class Account
{
    private readonly Core _core;
    private AccountParams _params;
    private bool _refreshRequested;

    internal Account(Core core, AccountParams p)
    {
        _core = core;
        _params = p.Clone();
    }

    /// <summary>
    /// State is private in this stub; the SDK's Account exposes it as a public State property.
    /// </summary>
    private RegistrationState State { get; set; }
    public Reason Error => ErrorInfo?.Reason ?? Reason.None;
    public ErrorInfo? ErrorInfo { get; private set; }

    /// <summary>Returns a copy: changes take effect only when the copy is set back.</summary>
    public AccountParams Params
    {
        get => _params.Clone();
        set => _params = value.Clone();
    }

    public void RefreshRegister() => _refreshRequested = true;

    /// <summary>One step of the registrar's side: REGISTER goes out, then the answer comes back.</summary>
    internal void Step()
    {
        if (!_params.RegisterEnabled)
        {
            if (State is RegistrationState.Progress or RegistrationState.Ok)
            {
                SendRegister(expires: 0);
                SetState(RegistrationState.Cleared, null, "Unregistration done");
            }
            return;
        }
        if (State is RegistrationState.None or RegistrationState.Cleared || _refreshRequested)
        {
            _refreshRequested = false;
            SendRegister(_params.Expires);
            SetState(RegistrationState.Progress, null, "Registration in progress");
        }
        else if (State == RegistrationState.Progress)
        {
            // Registration succeeds here whenever NetworkReachable is true, without checking
            // credentials; in the SDK the outcome comes from the registrar's answer, such as a 401
            // or 403 when the password is wrong.
            if (_core.NetworkReachable) SetState(RegistrationState.Ok, null, "Registration successful");
            else SetState(RegistrationState.Failed, new ErrorInfo(Reason.IOError, 0, ""), "io error");
        }
    }

    private void SetState(RegistrationState state, ErrorInfo? error, string message)
    {
        State = state;
        ErrorInfo = error;
        _core.Listener.OnAccountRegistrationStateChanged?.Invoke(_core, this, state, message);
    }

    private void SendRegister(int expires)
    {
        var server = _params.ServerAddress?.AsStringUriOnly() ?? "";
        var identity = _params.IdentityAddress?.AsStringUriOnly() ?? "";
        var request = $"REGISTER {server} SIP/2.0\r\nFrom: <{identity}>\r\nExpires: {expires}\r\nUser-Agent: {_core.UserAgent}";
        var auth = _core.FindAuthInfo();
        if (auth is not null)
        {
            // RFC 2617 digest over the stand-in's own nonce.
            var realm = auth.Realm ?? auth.Domain ?? "";
            var user = auth.UserId ?? auth.Username;
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            var response = Md5($"{Md5($"{user}:{realm}:{auth.Password}")}:{nonce}:{Md5($"REGISTER:{server}")}");
            request += $"\r\nAuthorization: Digest username=\"{user}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{server}\", response=\"{response}\"";
        }
        _core.Log(request);
    }

    private static string Md5(string text) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}

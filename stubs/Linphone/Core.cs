// Stand-in for the Linphone SDK (see README): an in-process core. It sends nothing on the network
// and plays no sound; each request it would send is logged through LoggingService, and Iterate takes
// one step of what the network would bring back.
using System.Security.Cryptography;

namespace Linphone;

public sealed class CoreListener
{
    public Action<Core, Account, RegistrationState, string>? OnAccountRegistrationStateChanged { get; set; }
    public Action<Core, Call, CallState, string>? OnCallStateChanged { get; set; }
    public Action<Core>? OnAudioDevicesListUpdated { get; set; }
}

public sealed class AudioDevice
{
    private readonly AudioDeviceCapabilities _capabilities;

    internal AudioDevice(string id, string deviceName, AudioDeviceType type, AudioDeviceCapabilities capabilities)
    {
        Id = id;
        DeviceName = deviceName;
        Type = type;
        _capabilities = capabilities;
    }

    public string Id { get; }
    public string DeviceName { get; }
    public AudioDeviceType Type { get; }

    public bool HasCapability(AudioDeviceCapabilities capability) => (_capabilities & capability) == capability;
}

public sealed class PayloadType
{
    internal PayloadType(string mimeType, bool enabled)
    {
        MimeType = mimeType;
        Enabled = enabled;
    }

    public string MimeType { get; }
    internal bool Enabled { get; private set; }

    public int Enable(bool enabled)
    {
        Enabled = enabled;
        return 0;
    }
}

public sealed class Core
{
    /// <summary>
    /// A fixed list of three devices, unlike the SDK, which lists the machine's real sound devices
    /// and reports changes through OnAudioDevicesListUpdated; this stub never raises that event.
    /// </summary>
    private static readonly AudioDevice[] Devices =
    [
        new("stand-in:mic", "Microfone (stand-in)", AudioDeviceType.Microphone, AudioDeviceCapabilities.CapabilityRecord),
        new("stand-in:speaker", "Alto-falante (stand-in)", AudioDeviceType.Speaker, AudioDeviceCapabilities.CapabilityPlay),
        new("stand-in:headset", "Headset (stand-in)", AudioDeviceType.Headset, AudioDeviceCapabilities.CapabilityAll),
    ];

    private readonly List<Account> _accounts = [];
    private readonly List<AuthInfo> _authInfos = [];
    private readonly List<Call> _calls = [];
    private bool _started;

    internal Core() { }

    public CoreListener Listener { get; } = new();

    internal string UserAgent { get; private set; } = "";
    public int MaxCalls { get; set; } = 8;
    public bool KeepAliveEnabled { get; set; }
    public bool UseRfc2833ForDtmf { get; set; }
    public bool UseInfoForDtmf { get; set; }
    public bool VideoCaptureEnabled { get; set; }
    public bool VideoDisplayEnabled { get; set; }
    public bool EchoCancellationEnabled { get; set; }
    public bool Ipv6Enabled { get; set; }
    public string? RootCa { get; set; }
    public bool NetworkReachable { get; set; } = true;
    public Transports Transports { get; set; } = new();
    public MediaEncryption MediaEncryption { get; set; }
    public bool MediaEncryptionMandatory { get; set; }
    public Account? DefaultAccount { get; set; }

    public IEnumerable<PayloadType> AudioPayloadTypes { get; set; } =
        [new("opus", true), new("PCMU", true), new("PCMA", true), new("G722", false)];

    public IEnumerable<AudioDevice> ExtendedAudioDevices => Devices;
    public AudioDevice? DefaultInputAudioDevice { get; set; } = Devices[0];
    public AudioDevice? DefaultOutputAudioDevice { get; set; } = Devices[1];
    public AudioDevice? InputAudioDevice { get; set; }
    public AudioDevice? OutputAudioDevice { get; set; }
    public float PlaybackGainDb { get; set; }
    public float MicGainDb { get; set; }

    /// <summary>The live calls, for the far side.</summary>
    public IEnumerable<Call> Calls => _calls.ToArray();

    public Call? CurrentCall => _calls.FirstOrDefault(c => c.State is CallState.Connected or CallState.StreamsRunning);

    public void SetUserAgent(string name, string version) => UserAgent = $"{name}/{version}";

    // The stand-in checks no certificate: it opens no connection.
    public void VerifyServerCertificates(bool yesno) { }
    public void VerifyServerCn(bool yesno) { }

    public void Start() => _started = true;

    public void Stop() => _started = false;

    public void Iterate()
    {
        if (!_started) return;
        foreach (var account in _accounts.ToArray()) account.Step();
        foreach (var call in _calls.Where(c => c.Dir == CallDir.Outgoing).ToArray()) call.Step();
    }

    public AccountParams CreateAccountParams() => new();
    public Account CreateAccount(AccountParams p) => new(this, p);
    public void AddAccount(Account account) => _accounts.Add(account);
    public void RemoveAccount(Account account) => _accounts.Remove(account);
    public void ClearAccounts() => _accounts.Clear();
    public void AddAuthInfo(AuthInfo info) => _authInfos.Add(info);
    public void ClearAllAuthInfo() => _authInfos.Clear();
    public NatPolicy CreateNatPolicy() => new();
    public CallParams CreateCallParams(Call? call) => new() { MediaEncryption = MediaEncryption };

    /// <summary>
    /// applyInternationalPrefix is ignored and only full sip:/sips: addresses parse, whereas the
    /// SDK can turn a bare number or username into an address on the default account's domain.
    /// </summary>
    public Address? InterpretUrl(string url, bool applyInternationalPrefix) => Address.Parse(url);

    /// <summary>Null while the core is stopped or <see cref="MaxCalls"/> calls are live.</summary>
    public Call? InviteAddressWithParams(Address address, CallParams p)
    {
        if (!_started || _calls.Count >= MaxCalls) return null;
        var sdp = "m=audio 7078 RTP/AVP " + string.Join(' ', AudioPayloadTypes.Where(t => t.Enabled).Select(t => t.MimeType));
        if (p.MediaEncryption == MediaEncryption.SRTP)
            sdp += "\r\na=crypto:1 AES_CM_128_HMAC_SHA1_80 inline:" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(30));
        Log($"INVITE {address.AsStringUriOnly()} SIP/2.0\r\nUser-Agent: {UserAgent}\r\n{sdp}");
        var call = new Call(this, CallDir.Outgoing, address);
        _calls.Add(call);
        call.Start(CallState.OutgoingInit, "Starting outgoing call");
        return call;
    }

    /// <summary>The far side calls in: a new incoming call, reported as IncomingReceived.</summary>
    public Call ReceiveCall(string remoteUri)
    {
        var call = new Call(this, CallDir.Incoming, Address.Parse(remoteUri) ?? throw new ArgumentException("Not a SIP address", nameof(remoteUri)));
        _calls.Add(call);
        call.Start(CallState.IncomingReceived, "Incoming call received");
        return call;
    }

    public void TerminateAllCalls()
    {
        foreach (var call in _calls.ToArray()) call.Terminate();
    }

    /// <summary>
    /// Takes the last added credentials whatever the realm or username, whereas the SDK matches
    /// stored auth info against the challenge it receives.
    /// </summary>
    internal AuthInfo? FindAuthInfo() => _authInfos.LastOrDefault();

    internal void Remove(Call call) => _calls.Remove(call);

    internal void Log(string message) => LoggingService.Instance.Write(LogLevel.Message, message);
}

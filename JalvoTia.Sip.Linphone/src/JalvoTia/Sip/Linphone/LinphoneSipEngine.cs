/*
 * Wraps one Linphone SDK core as the application's SIP engine. Start builds and configures the
 * core, installs the log and core listener callbacks, applies a single account, starts the core
 * and then subscribes to .NET network change events. ApplyAccountInternal rebuilds transports, TLS
 * checks, media encryption, codec order, auth info, account params and NAT policy from
 * SipAccountSettings on every call, replacing the previous account. SDK callbacks run inside
 * core.Iterate. The network events only set a volatile flag that Iterate consumes. Callers see
 * calls only through string ids, which IdFor creates and OnCallStateChanged drops on Released.
 */
using System.Net.NetworkInformation;
using JalvoTia.Core.Abstractions;
using JalvoTia.Core.Models;
using JalvoTia.Core.Services;

namespace JalvoTia.Sip.Linphone;

// Inside this namespace a bare "Linphone" means JalvoTia.Sip.Linphone; the alias names the SDK.
using Linphone = global::Linphone;

/// <summary>
/// Motor SIP sobre o Linphone SDK 5.
///
/// <para>O SDK é single-thread: toda interação com o <c>Linphone.Core</c> acontece na thread da
/// aplicação, que chama <see cref="Iterate"/> periodicamente. Os manipuladores são
/// atribuídos às propriedades do listener do core.</para>
/// </summary>
public sealed class LinphoneSipEngine : ISipEngine
{
    private readonly LinphoneEngineOptions _options;
    /// <summary>
    /// Null before Start and after Stop. IsStarted, the audio getters and every Require helper
    /// decide from this field alone whether the engine is running.
    /// </summary>
    private Linphone.Core? _core;
    /// <summary>
    /// The only account installed on the core. Registration callbacks for any other Account
    /// instance are discarded by a reference comparison against this field.
    /// </summary>
    private Linphone.Account? _account;
    private SipAccountSettings _settings = null!;
    /// <summary>
    /// Volatile because the NetworkChange handlers write it on threads other than the one that
    /// reads and clears it in Iterate.
    /// </summary>
    private volatile bool _networkChanged;
    private LinphoneFileLogger? _logger;

    /// <summary>
    /// Reference equality keys each SDK Call object to its own id. This map and _callById are
    /// always updated together, in IdFor and in the Released branch of OnCallStateChanged.
    /// </summary>
    private readonly Dictionary<Linphone.Call, string> _idByCall = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, Linphone.Call> _callById = new();
    /// <summary>
    /// Read through the delegate given to the logger, so reassigning it in ApplyAccountInternal
    /// changes what the logger receives without recreating the logger.
    /// </summary>
    private string _secretForLogs = "";

    /// <summary>
    /// Holds the last snapshot passed to SetRegistration. It starts as Disconnected and returns to
    /// it on Stop.
    /// </summary>
    public RegistrationSnapshot Registration { get; private set; } = RegistrationSnapshot.Disconnected;

    public LinphoneSipEngine(LinphoneEngineOptions options) => _options = options;

    #region Eventos
    /// <summary>Disparados na thread que chama <see cref="Iterate"/> — o chamador deve
    /// marshalar para a UI se necessário.</summary>
    public event EventHandler<RegistrationSnapshot>? RegistrationChanged;
    public event EventHandler<CallStateEvent>? CallStateChanged;
    public event EventHandler? AudioDevicesChanged;
    #endregion

    public bool IsStarted => _core is not null;
    /// <summary>
    /// A fixed string, not read from the loaded SDK.
    /// </summary>
    public static string SdkVersion => "5.4.130";

    /// <summary>Inicializa o core com as credenciais informadas e aplica a conta. Se o core
    /// já estiver no ar, apenas reaplica a conta.</summary>
    public void Start(SipAccountSettings settings, string password)
    {
        // With a core already running, only the account is replaced, and the listeners, logger and
        // network subscriptions stay as they are.
        if (_core is not null)
        {
            // Já no ar: reaplica no mesmo core, que reconecta com os novos parâmetros.
            ApplyAccount(settings, password);
            return;
        }

        // Creates the directories before the factory's DataDir and ConfigDir point at them. It
        // does nothing if they already exist.
        Directory.CreateDirectory(_options.DataDirectory);
        Directory.CreateDirectory(_options.LogDirectory);

        _secretForLogs = password;
        // The delegate returns a one-element array holding the current password each time the
        // logger invokes it.
        _logger = new LinphoneFileLogger(_options.LogDirectory, () => [_secretForLogs]);

        // LoggingService is a process-wide singleton, which is why Stop sets this listener back to
        // null.
        Linphone.LoggingService.Instance.LogLevel = _options.LogLevel;
        Linphone.LoggingService.Instance.Listener.OnLogMessageWritten = _logger.OnLog;

        var factory = Linphone.Factory.Instance;
        var share = Path.Combine(_options.AppBaseDirectory, "share");
        // The resource and plugin directories are overridden only when they exist under the
        // application base, so otherwise the factory defaults stay.
        if (Directory.Exists(share)) factory.TopResourcesDir = share;
        var plugins = Path.Combine(_options.AppBaseDirectory, "lib", "mediastreamer", "plugins");
        if (Directory.Exists(plugins)) factory.MspluginsDir = plugins;
        factory.DataDir = _options.DataDirectory;
        factory.ConfigDir = _options.DataDirectory;

        // No configuration file paths and no native system context are given to the new core.
        var core = factory.CreateCore(null, null, IntPtr.Zero);
        _core = core;

        var listener = core.Listener;
        // The handlers are attached before Start, so the first registration and call state changes
        // are already delivered.
        listener.OnAccountRegistrationStateChanged = OnAccountRegistrationStateChanged;
        listener.OnCallStateChanged = OnCallStateChanged;
        listener.OnAudioDevicesListUpdated = _ => AudioDevicesChanged?.Invoke(this, EventArgs.Empty);

        core.SetUserAgent(_options.UserAgentName, _options.UserAgentVersion);
        core.MaxCalls = _options.MaxCalls;
        core.KeepAliveEnabled = true;                 // NAT keep-alive
        // DTMF goes as RFC 2833 RTP events and never as SIP INFO. Video capture and display are
        // both off, and Dial and Answer disable video again per call.
        core.UseRfc2833ForDtmf = true;
        core.UseInfoForDtmf = false;
        core.VideoCaptureEnabled = false;
        core.VideoDisplayEnabled = false;
        core.EchoCancellationEnabled = true;
        core.Ipv6Enabled = true;

        var rootCa = Path.Combine(share, "linphone", "rootca.pem");
        // The CA bundle path is derived from the share path even when that directory is absent,
        // and it is only set if the file exists.
        if (File.Exists(rootCa)) core.RootCa = rootCa;

        // The account is in place before the core starts, so the first registration already uses
        // these settings. Settings the SDK refuses undo the start, so a retry starts afresh.
        try { ApplyAccountInternal(settings, password); }
        catch { Stop(); throw; }
        // The core starts only after the account was applied successfully.
        core.Start();

        // The network subscriptions come last, so a failed account application never leaves them
        // attached. Stop removes them.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
    }

    public void ApplyAccount(SipAccountSettings settings, string password)
    {
        // Sem core: inicializa o motor, que aplica a conta.
        if (_core is null)
        {
            // Start's own guard is false here, so it performs a full initialization that includes
            // applying this account.
            Start(settings, password);
            return;
        }
        ApplyAccountInternal(settings, password);
    }

    /// <summary>
    /// Requires a running core. It replaces all core-wide settings and the account, so calling it
    /// twice with the same settings leaves one account and one auth info, not two.
    /// </summary>
    private void ApplyAccountInternal(SipAccountSettings settings, string password)
    {
        var core = RequireCore();
        _settings = settings;
        _secretForLogs = password;

        var t = core.Transports;
        // In Linphone -1 asks for a random port and 0 disables a transport. For Tls this gives Udp
        // 0, Tcp 0, Tls -1, and DTLS is always disabled.
        t.UdpPort = settings.Transport == SipTransport.Udp ? -1 : 0;
        t.TcpPort = settings.Transport == SipTransport.Tcp ? -1 : 0;
        t.TlsPort = settings.Transport == SipTransport.Tls ? -1 : 0;
        t.DtlsPort = 0;
        // The modified transports object is assigned back to the core so the new ports take
        // effect.
        core.Transports = t;

        // One setting drives both the certificate chain check and the server name check.
        core.VerifyServerCertificates(settings.VerifyTlsCertificate);
        core.VerifyServerCn(settings.VerifyTlsCertificate);

        core.MediaEncryption = LinphoneMapping.ToMediaEncryption(settings.MediaEncryption);
        // Encryption becomes mandatory only if a mode is chosen. For example, Mandatory = true
        // with None yields false.
        core.MediaEncryptionMandatory = settings.MediaEncryptionMandatory && settings.MediaEncryption != MediaEncryptionMode.None;

        ApplyCodecPreference(core, settings.PreferredCodec);

        if (_account is not null)
        {
            // Removes the tracked account, then clears every account and auth info on the core. If
            // a later step throws, the core is left without an account.
            core.RemoveAccount(_account);
            _account = null;
        }
        core.ClearAccounts();
        core.ClearAllAuthInfo();

        var authUser = settings.Extension.Trim();
        var realAuthUser = settings.EffectiveAuthUsername;
        // The extension is the username. The separate auth id is passed only when it differs. For
        // example, extension "1001" with effective auth user "1001" passes null, while "agent7"
        // would be passed.
        var authInfo = Linphone.Factory.Instance.CreateAuthInfo(
            authUser, realAuthUser == authUser ? null : realAuthUser, password,
            null, null, settings.Server.Trim());
        core.AddAuthInfo(authInfo);

        var p = core.CreateAccountParams();
        var identity = SipAddressing.BuildIdentity(settings);
        // CreateAddress returns null for an unparsable address, which is turned into an
        // ArgumentException. When called from Start, that exception makes Start call Stop.
        p.IdentityAddress = Linphone.Factory.Instance.CreateAddress(identity) ?? throw new ArgumentException("Identidade SIP inválida.");
        // Any leading or trailing angle brackets from the name-addr form are stripped before
        // parsing.
        var serverUri = SipAddressing.BuildServerUri(settings).Trim('<', '>');
        p.ServerAddress = Linphone.Factory.Instance.CreateAddress(serverUri) ?? throw new ArgumentException("Endereço do servidor SIP inválido.");
        p.Transport = LinphoneMapping.ToTransport(settings.Transport);
        p.Expires = settings.RegistrationExpiresSeconds;
        p.RegisterEnabled = settings.AutoRegister;
        p.PublishEnabled = false;                        // sem presença/BLF

        // Proxy de saída: todas as requisições de saída roteiam por ele.
        var outboundProxy = SipAddressing.BuildOutboundProxyUri(settings);
        if (outboundProxy is not null)
        {
            var routeAddress = Linphone.Factory.Instance.CreateAddress(outboundProxy.Trim('<', '>'))
                               ?? throw new ArgumentException("Proxy de saída inválido.");
            // A single route replaces any default routes, so all outgoing requests go through the
            // outbound proxy.
            p.RoutesAddresses = [routeAddress];
        }

        var natPolicy = core.CreateNatPolicy();
        // ICE can only be enabled together with a STUN server. A blank StunServer turns both off
        // regardless of EnableIce.
        if (!string.IsNullOrWhiteSpace(settings.StunServer))
        {
            natPolicy.StunServer = settings.StunServer.Trim();
            natPolicy.StunEnabled = true;
            natPolicy.IceEnabled = settings.EnableIce;
        }
        else
        {
            natPolicy.StunEnabled = false;
            natPolicy.IceEnabled = false;
        }
        p.NatPolicy = natPolicy;

        var account = core.CreateAccount(p);
        core.AddAccount(account);
        // The new account becomes the default, and Dial binds outgoing calls to it explicitly as
        // well.
        core.DefaultAccount = account;
        _account = account;

        // With auto-register on, the status comes only from OnAccountRegistrationStateChanged.
        // With it off, this manual snapshot is raised immediately.
        if (!settings.AutoRegister)
            SetRegistration(new RegistrationSnapshot(RegistrationStatus.Manual, "Registro manual"));
    }

    /// <summary>
    /// Moves matching payload types to the front and enables them, keeping the relative order of
    /// the rest. For example, [PCMU, PCMA, opus] with "OPUS" becomes [opus, PCMU, PCMA]. A blank or
    /// unknown name leaves the order untouched.
    /// </summary>
    private static void ApplyCodecPreference(Linphone.Core core, string? preferred)
    {
        if (string.IsNullOrWhiteSpace(preferred)) return;
        var all = core.AudioPayloadTypes.ToList();
        var favored = all.Where(pt => string.Equals(pt.MimeType, preferred, StringComparison.OrdinalIgnoreCase)).ToList();
        if (favored.Count == 0) return; // codec indisponível: ordem padrão
        foreach (var pt in favored) pt.Enable(true);
        core.AudioPayloadTypes = favored.Concat(all.Except(favored)).ToList();
    }

    /// <summary>Força um registro imediato.</summary>
    public void Register()
    {
        // Throws when no account is configured. RefreshRegister sends a REGISTER now instead of
        // waiting for the expiry timer.
        var account = RequireAccount();
        var p = account.Params.Clone();
        p.RegisterEnabled = true;
        account.Params = p;            // Params retorna clone: aplicar de volta
        account.RefreshRegister();
    }

    /// <summary>Cancela o registro.</summary>
    public void Unregister()
    {
        var account = RequireAccount();
        // Only RegisterEnabled is cleared on a cloned copy that is written back, and no explicit
        // refresh is issued.
        var p = account.Params.Clone();
        p.RegisterEnabled = false;
        account.Params = p;
    }

    public void Stop()
    {
        // Stop can be called repeatedly, and Dispose relies on that.
        if (_core is null) return;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;

        // A LinphoneException from ending calls is ignored so that core.Stop and the cleanup still
        // run.
        try { _core.TerminateAllCalls(); } catch (Linphone.LinphoneException) { }
        _core.Stop();
        _core = null;
        _account = null;
        // The id maps are cleared, so later calls with old ids throw "Chamada não encontrada".
        _idByCall.Clear();
        _callById.Clear();
        // The log listener is detached before the logger is disposed, so the SDK stops writing to
        // it.
        Linphone.LoggingService.Instance.Listener.OnLogMessageWritten = null;
        _logger?.Dispose();
        _logger = null;
        // Raises a final Disconnected event after everything is torn down.
        SetRegistration(RegistrationSnapshot.Disconnected);
    }

    /// <summary>Chamado periodicamente na thread da aplicação. Reconcilia mudanças de
    /// rede/VPN sem reiniciar o app: quando a máquina sinaliza troca de interface, o core
    /// reavalia a reachability.</summary>
    public void Iterate()
    {
        var core = _core;
        if (core is null) return;
        if (_networkChanged)
        {
            // The flag is cleared before the toggle, so events that arrive during it trigger
            // another pass on the next Iterate.
            _networkChanged = false;
            // Toggle off/on força o core a reavaliar reachability.
            core.NetworkReachable = false;
            // If the OS reports no network, the core stays unreachable until a later change event
            // and Iterate pass restore it.
            core.NetworkReachable = NetworkInterface.GetIsNetworkAvailable();
        }
        // SDK callbacks, and therefore this engine's events, fire during this call.
        core.Iterate();
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e) => _networkChanged = true;
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => _networkChanged = true;

    #region Chamadas
    public string Dial(string sipUri)
    {
        var core = RequireCore();
        // InterpretUrl returns null for a destination it can't parse, which becomes an
        // ArgumentException.
        var address = core.InterpretUrl(sipUri, false) ?? throw new ArgumentException("Destino SIP inválido.");
        var p = core.CreateCallParams(null);
        if (_account is not null) p.Account = _account;
        p.VideoEnabled = false;
        // The call uses the core-wide encryption mode set by ApplyAccountInternal.
        p.MediaEncryption = core.MediaEncryption;
        var call = core.InviteAddressWithParams(address, p)
                   ?? throw new InvalidOperationException("O SDK recusou iniciar a chamada (verifique o registro e o limite de chamadas).");
        // If a state callback already saw this call during the invite, IdFor returns that same id.
        return IdFor(call);
    }

    public void Answer(string callId)
    {
        var call = RequireCall(callId);
        // The accept parameters are built from the incoming call itself, with only video switched
        // off.
        var p = RequireCore().CreateCallParams(call);
        p.VideoEnabled = false;
        call.AcceptWithParams(p);
    }

    public void Decline(string callId) => RequireCall(callId).Decline(Linphone.Reason.Declined);

    public void Hangup(string callId) => RequireCall(callId).Terminate();

    public void Hold(string callId)
    {
        var call = RequireCall(callId);
        var s = call.State;
        // Pausing is attempted only in these three states. In any other state the method does
        // nothing and raises no error.
        if (s == Linphone.CallState.StreamsRunning || s == Linphone.CallState.Connected || s == Linphone.CallState.PausedByRemote)
            call.Pause();
    }

    public void Resume(string callId)
    {
        var call = RequireCall(callId);
        // Resumes only a call in Paused. A call paused by the remote side stays as it is.
        if (call.State == Linphone.CallState.Paused) call.Resume();
    }

    public void SetMicrophoneMuted(string callId, bool muted) => RequireCall(callId).MicrophoneMuted = muted;

    public bool IsMicrophoneMuted(string callId) => RequireCall(callId).MicrophoneMuted;

    /// <summary>
    /// The character is passed as its 8-bit code.
    /// </summary>
    public void SendDtmf(string callId, char digit) => RequireCall(callId).SendDtmf((sbyte)digit);

    public void TransferBlind(string callId, string sipUri)
    {
        var address = RequireCore().InterpretUrl(sipUri, false) ?? throw new ArgumentException("Destino da transferência inválido.");
        // Blind transfer of the call to a new address, without consulting the target first.
        RequireCall(callId).TransferTo(address);
    }

    public void TransferAttended(string callId, string targetCallId)
        => RequireCall(callId).TransferToAnother(RequireCall(targetCallId));
    #endregion

    #region Callbacks (thread da aplicação)
    private void OnCallStateChanged(Linphone.Core core, Linphone.Call call, Linphone.CallState state, string? message)
    {
        // Calls the SDK created on its own, such as incoming ones, get their id here on their
        // first state change.
        var id = IdFor(call);
        if (state == Linphone.CallState.Released)
        {
            // Released is the last state. The mapping is removed and no event is raised for it.
            _idByCall.Remove(call);
            _callById.Remove(id);
            return;
        }
        var phase = LinphoneMapping.ToPhase(state);
        // Ended and Failed get a reason from LinphoneMapping. Every other phase reports Normal.
        if (phase is null) return; // estados de transição intermediários que não mapeiam para a fase de domínio
        var remote = call.RemoteAddress;
        CallStateChanged?.Invoke(this, new CallStateEvent(
            id,
            phase.Value,
            call.Dir == Linphone.CallDir.Incoming ? CallDirection.Incoming : CallDirection.Outgoing,
            remote?.AsStringUriOnly() ?? "",
            remote?.DisplayName ?? "",
            phase is CallPhase.Ended or CallPhase.Failed ? LinphoneMapping.ToEndReason(call.Reason, state) : CallEndReason.Normal,
            message ?? ""));
    }

    private string IdFor(Linphone.Call call)
    {
        if (_idByCall.TryGetValue(call, out var id)) return id;
        // Format "N" gives 32 hex digits without hyphens.
        id = Guid.NewGuid().ToString("N");
        _idByCall[call] = id;
        _callById[id] = call;
        return id;
    }

    private void OnAccountRegistrationStateChanged(Linphone.Core core, Linphone.Account account, Linphone.RegistrationState state, string? message)
    {
        // Callbacks from an account that ApplyAccountInternal has already replaced are ignored.
        if (!ReferenceEquals(account, _account)) return;   // conta obsoleta (re-registro)
        var error = account.ErrorInfo;
        // The protocol code counts as 0 when the SDK gives no error info.
        var status = LinphoneMapping.ToRegistrationStatus(state, account.Error, error?.ProtocolCode ?? 0);
        var msg = status switch
        {
            RegistrationStatus.Connected => "Registrado",
            RegistrationStatus.Registering => "Registrando…",
            RegistrationStatus.AuthenticationError => $"Usuário ou senha recusados pelo servidor{Code(error)}",
            RegistrationStatus.ConnectionError => $"Falha de conexão com o servidor{Code(error)}",
            _ => "",
        };
        SetRegistration(new RegistrationSnapshot(status, msg));
    }

    private static string Code(Linphone.ErrorInfo? e)
        => e is not null && e.ProtocolCode != 0 ? $" ({e.ProtocolCode} {e.Phrase})" : "";

    private void SetRegistration(RegistrationSnapshot s)
    {
        // The property is set before the event fires, so handlers that read Registration see the
        // new value.
        Registration = s;
        RegistrationChanged?.Invoke(this, s);
    }
    #endregion

    #region Áudio
    public IReadOnlyList<AudioDeviceInfo> GetAudioDevices()
        => _core?.ExtendedAudioDevices.Select(ToInfo).ToList() ?? [];

    public AudioDeviceInfo? CurrentInputDevice
        => _core?.InputAudioDevice is { } d ? ToInfo(d) : _core?.DefaultInputAudioDevice is { } dd ? ToInfo(dd) : null;

    public AudioDeviceInfo? CurrentOutputDevice
        => _core?.OutputAudioDevice is { } d ? ToInfo(d) : _core?.DefaultOutputAudioDevice is { } dd ? ToInfo(dd) : null;

    public void SetInputDevice(string deviceId)
    {
        var core = RequireCore();
        // Matched by Id among the extended devices. An unknown id throws before anything changes.
        var d = core.ExtendedAudioDevices.FirstOrDefault(x => x.Id == deviceId)
                ?? throw new ArgumentException("Microfone não encontrado.");
        core.DefaultInputAudioDevice = d;
        // The default covers future calls. A call in progress is switched as well.
        if (core.CurrentCall is not null) core.InputAudioDevice = d;   // aplica na chamada em curso
    }

    public void SetOutputDevice(string deviceId)
    {
        var core = RequireCore();
        var d = core.ExtendedAudioDevices.FirstOrDefault(x => x.Id == deviceId)
                ?? throw new ArgumentException("Alto-falante não encontrado.");
        core.DefaultOutputAudioDevice = d;
        if (core.CurrentCall is not null) core.OutputAudioDevice = d;
    }

    public float PlaybackVolume
    {
        // Gain is kept in dB on the core and converted through LinphoneMapping. Without a core the
        // getter returns 1 and the setter does nothing.
        get => _core is null ? 1f : LinphoneMapping.DbToVolume(_core.PlaybackGainDb);
        set { if (_core is not null) _core.PlaybackGainDb = LinphoneMapping.VolumeToDb(value); }
    }

    public float MicrophoneVolume
    {
        get => _core is null ? 1f : LinphoneMapping.DbToVolume(_core.MicGainDb);
        set { if (_core is not null) _core.MicGainDb = LinphoneMapping.VolumeToDb(value); }
    }

    private static AudioDeviceInfo ToInfo(Linphone.AudioDevice d)
    {
        var caps = AudioDeviceCapability.None;
        // Record maps to Capture and Play to Playback, so a device with CapabilityAll gets both.
        if (d.HasCapability(Linphone.AudioDeviceCapabilities.CapabilityRecord)) caps |= AudioDeviceCapability.Capture;
        if (d.HasCapability(Linphone.AudioDeviceCapabilities.CapabilityPlay)) caps |= AudioDeviceCapability.Playback;
        return new AudioDeviceInfo(d.Id, d.DeviceName, caps, LinphoneMapping.IsHeadsetType(d.Type));
    }
    #endregion

    /// <summary>
    /// These helpers turn a missing core, account or call id into an InvalidOperationException with
    /// a user-facing message.
    /// </summary>
    private Linphone.Core RequireCore() => _core ?? throw new InvalidOperationException("Motor SIP não iniciado.");
    private Linphone.Account RequireAccount() => _account ?? throw new InvalidOperationException("Nenhuma conta SIP configurada.");
    private Linphone.Call RequireCall(string id)
        => _callById.TryGetValue(id, out var c) ? c : throw new InvalidOperationException("Chamada não encontrada.");

    public void Dispose() => Stop();
}

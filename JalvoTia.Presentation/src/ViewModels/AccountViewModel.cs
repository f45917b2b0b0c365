/*
 * Backs an account settings screen by loading stored SIP account settings into bindable fields,
 * rebuilding a settings object from them, validating and persisting it, and handing it with the
 * password to an apply callback, optionally registering at once. The constructor runs Load once
 * and hooks the engine's device-change event to RefreshDevices. RefreshDevices repopulates the
 * device lists, restores saved selections and pushes the stored volumes, because the property
 * setters only reach the engine while it is started. Audio preferences live in the settings
 * repository under "audio.*" keys, and the password lives in the credential store.
 * Start-with-Windows goes through an optional startup manager.
 */
using System.Collections.ObjectModel;
using JalvoTia.Core.Abstractions;
using JalvoTia.Core.Models;
using JalvoTia.Core.Services;
using JalvoTia.Presentation.Mvvm;

namespace JalvoTia.Presentation.ViewModels;

/// <summary>Pair (valor, texto exibido) para combos.</summary>
public sealed record Option<T>(T Value, string Label)
{
    /// <summary>
    /// Returning Label makes any control that renders items through ToString show the friendly text
    /// instead of the record's generated member dump.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class AccountViewModel : ObservableObject
{
    private readonly ISettingsRepository _settingsRepo;
    private readonly ICredentialStore _credentials;
    private readonly ISipEngine _engine;
    /// <summary>
    /// Receives the validated settings and the effective password; Save calls it only after the
    /// account (and any new password) has been persisted.
    /// </summary>
    private readonly Action<SipAccountSettings, string> _apply;

    public AccountViewModel(
        ISettingsRepository settingsRepo,
        ICredentialStore credentials,
        ISipEngine engine,
        Action<SipAccountSettings, string> apply,
        IStartupManager? startup = null)
    {
        _startup = startup;
        _settingsRepo = settingsRepo;
        _credentials = credentials;
        _engine = engine;
        _apply = apply;

        // Property initializers run before the constructor body, so the option lists already
        // exist; seeding the first entries keeps the three selections non-null even before Load
        // runs.
        _transport = Transports[0];
        _encryption = Encryptions[0];
        _codec = Codecs[0];

        SaveCommand = new RelayCommand(() => Save(registerNow: false));
        TestConnectionCommand = new RelayCommand(() => Save(registerNow: true));
        RefreshDevicesCommand = new RelayCommand(RefreshDevices);

        // Any device change reported by the engine rebuilds both lists and reselects devices
        // through the same path as the refresh command.
        _engine.AudioDevicesChanged += (_, _) => RefreshDevices();

        // With no stored account, the defaults of a fresh SipAccountSettings fill the screen.
        Load(settingsRepo.LoadAccount() ?? new SipAccountSettings());
    }

    // Opções dos combos.
    public IReadOnlyList<Option<SipTransport>> Transports { get; } =
    [
        new Option<SipTransport>(SipTransport.Udp, "UDP"),
        new Option<SipTransport>(SipTransport.Tcp, "TCP"),
        new Option<SipTransport>(SipTransport.Tls, "TLS (recomendado fora da rede local)"),
    ];

    public IReadOnlyList<Option<MediaEncryptionMode>> Encryptions { get; } =
    [
        new Option<MediaEncryptionMode>(MediaEncryptionMode.None, "Nenhuma (RTP)"),
        new Option<MediaEncryptionMode>(MediaEncryptionMode.Srtp, "SRTP (exige TLS)"),
        new Option<MediaEncryptionMode>(MediaEncryptionMode.Zrtp, "ZRTP"),
    ];

    public IReadOnlyList<Option<string>> Codecs { get; } =
    [
        new Option<string>("", "Automático"),
        new Option<string>("opus", "Opus (melhor em internet móvel)"),
        new Option<string>("PCMA", "G.711 A-law (PCMA)"),
        new Option<string>("PCMU", "G.711 µ-law (PCMU)"),
        new Option<string>("G722", "G.722 (banda larga)"),
        new Option<string>("G729", "G.729 (se disponível no SDK)"),
    ];

    // Campos da tela.
    private string _accountName = "";
    public string AccountName { get => _accountName; set => Set(ref _accountName, value ?? ""); }

    private string _server = "";
    public string Server { get => _server; set => Set(ref _server, value ?? ""); }

    private string _extension = "";
    public string Extension { get => _extension; set => Set(ref _extension, value ?? ""); }

    private string _authUsername = "";
    public string AuthUsername { get => _authUsername; set => Set(ref _authUsername, value ?? ""); }

    /// <summary>Senha em texto puro, só preenchida durante a edição; nunca exibida de volta.</summary>
    public string Password { private get; set; } = "";

    private string _displayName = "";
    public string DisplayName { get => _displayName; set => Set(ref _displayName, value ?? ""); }

    private string _portText = "";
    public string PortText { get => _portText; set => Set(ref _portText, value ?? ""); }

    private string _outboundProxy = "";
    public string OutboundProxy { get => _outboundProxy; set => Set(ref _outboundProxy, value ?? ""); }

    private Option<SipTransport> _transport;

    public Option<SipTransport> Transport
    {
        get => _transport;
        set
        {
            // Set returns true only on a real change, and PortHint is derived from Transport, so
            // it is re-announced only then.
            if (Set(ref _transport, value))
                Raise(nameof(PortHint));
        }
    }

    private Option<MediaEncryptionMode> _encryption;

    public Option<MediaEncryptionMode> Encryption { get => _encryption; set => Set(ref _encryption, value); }

    private Option<string> _codec;
    public Option<string> Codec { get => _codec; set => Set(ref _codec, value); }

    private bool _encryptionMandatory;
    public bool EncryptionMandatory { get => _encryptionMandatory; set => Set(ref _encryptionMandatory, value); }

    private bool _autoRegister = true;
    public bool AutoRegister { get => _autoRegister; set => Set(ref _autoRegister, value); }

    private bool _verifyTls = true;
    public bool VerifyTlsCertificate { get => _verifyTls; set => Set(ref _verifyTls, value); }

    private string _stunServer = "";
    public string StunServer { get => _stunServer; set => Set(ref _stunServer, value ?? ""); }

    private bool _enableIce;
    public bool EnableIce { get => _enableIce; set => Set(ref _enableIce, value); }

    /// <summary>Indica se já existe senha guardada (segura) para este perfil.</summary>
    private bool _hasStoredPassword;
    /// <summary>
    /// Feeds the validator so the password box may be left empty when a password is already stored;
    /// set by Load and after a new password is saved.
    /// </summary>
    public bool HasStoredPassword { get => _hasStoredPassword; private set => Set(ref _hasStoredPassword, value); }

    public ObservableCollection<string> Errors { get; } = new();

    private string _statusMessage = "";
    public string StatusMessage { get => _statusMessage; private set => Set(ref _statusMessage, value); }

    // Dispositivos de áudio.
    public ObservableCollection<AudioDeviceInfo> Inputs { get; } = new();
    public ObservableCollection<AudioDeviceInfo> Outputs { get; } = new();

    private AudioDeviceInfo? _selectedInput;
    public AudioDeviceInfo? SelectedInput
    {
        get => _selectedInput;
        set
        {
            // Set runs first so the UI value always updates; the device is pushed and persisted
            // only when it changed, is non-null and the engine is started. RefreshDevices writes
            // the backing field directly, so restoring a selection does not pass through here.
            if (!Set(ref _selectedInput, value) || value == null || !_engine.IsStarted) return;
            TryEngine(() => _engine.SetInputDevice(value.Id));
            // Grava pelo repositório de configurações, não pelo CredentialStore: aquele
            // guarda credenciais por serviço fixo, e isto aqui são preferências.
            _settingsRepo.SetValue("audio.input", value.Id);
        }
    }

    private AudioDeviceInfo? _selectedOutput;
    public AudioDeviceInfo? SelectedOutput
    {
        get => _selectedOutput;
        set
        {
            if (!Set(ref _selectedOutput, value) || value == null || !_engine.IsStarted) return;
            TryEngine(() => _engine.SetOutputDevice(value.Id));
            _settingsRepo.SetValue("audio.output", value.Id);
        }
    }

    private double _playbackVolume = 100;
    public double PlaybackVolume
    {
        get => _playbackVolume;
        set
        {
            // The value is clamped before storing: setting 150 keeps 100, and the engine receives
            // 1.0f, while 42 sends 0.42f.
            if (!Set(ref _playbackVolume, Math.Clamp(value, 0.0, 100.0))) return;
            if (_engine.IsStarted)
                TryEngine(() => _engine.PlaybackVolume = (float)(_playbackVolume / 100.0));
            // Persisted as a truncated integer, so 57.8 is saved as "57", which Load reads back as
            // 57.
            _settingsRepo.SetValue("audio.playback", ((int)_playbackVolume).ToString());
        }
    }

    private double _microphoneVolume = 100;
    public double MicrophoneVolume
    {
        get => _microphoneVolume;
        set
        {
            if (!Set(ref _microphoneVolume, Math.Clamp(value, 0.0, 100.0))) return;
            if (_engine.IsStarted)
                TryEngine(() => _engine.MicrophoneVolume = (float)(_microphoneVolume / 100.0));
            _settingsRepo.SetValue("audio.mic", ((int)_microphoneVolume).ToString());
        }
    }

    /// <summary>
    /// O combo é populado a partir dos dispositivos realmente enumerados pelo
    /// engine, com os ids que o próprio engine informa.
    /// </summary>
    public void RefreshDevices()
    {
        // Both lists are cleared before the started check, so a stopped engine leaves them empty.
        Inputs.Clear();
        Outputs.Clear();
        if (!_engine.IsStarted) return;

        foreach (var d in _engine.GetAudioDevices())
        {
            if (d.CanCapture) Inputs.Add(d);
            if (d.CanPlay) Outputs.Add(d);
        }

        var savedIn = _settingsRepo.GetValue("audio.input");
        var savedOut = _settingsRepo.GetValue("audio.output");
        // Selection priority is the saved id, then the engine's current device, then the first
        // listed device, and null if the list is empty. Example: saved "mic2" no longer present
        // and current device "mic1" present gives mic1.
        _selectedInput = Inputs.FirstOrDefault(d => d.Id == savedIn)
                         ?? Inputs.FirstOrDefault(d => d.Id == _engine.CurrentInputDevice?.Id)
                         ?? Inputs.FirstOrDefault();
        _selectedOutput = Outputs.FirstOrDefault(d => d.Id == savedOut)
                          ?? Outputs.FirstOrDefault(d => d.Id == _engine.CurrentOutputDevice?.Id)
                          ?? Outputs.FirstOrDefault();

        // Only a match on the saved id is pushed to the engine; the fallbacks are either already
        // the current device or simply displayed.
        if (_selectedInput != null && _selectedInput.Id == savedIn)
            TryEngine(() => _engine.SetInputDevice(_selectedInput.Id));
        if (_selectedOutput != null && _selectedOutput.Id == savedOut)
            TryEngine(() => _engine.SetOutputDevice(_selectedOutput.Id));

        // Re-aplica os volumes (persistidos) no engine recém-inicializado:
        // o setter das propriedades só chega até o engine se já estava conectado
        // no momento da mudança, o que nem sempre é o caso na ordem de inicialização.
        TryEngine(() =>
        {
            _engine.PlaybackVolume = (float)(_playbackVolume / 100.0);
            _engine.MicrophoneVolume = (float)(_microphoneVolume / 100.0);
        });
        // The selections were written to backing fields and the volumes were restored by Load
        // without notification, so these raises make bindings pick up all four.
        Raise(nameof(SelectedInput));
        Raise(nameof(SelectedOutput));
        Raise(nameof(PlaybackVolume));
        Raise(nameof(MicrophoneVolume));
    }

    // Ações.
    public RelayCommand SaveCommand { get; }
    public RelayCommand TestConnectionCommand { get; }
    public RelayCommand RefreshDevicesCommand { get; }

    /// <summary>
    /// Recomputed on every read; bindings learn of changes through the raise in Transport's setter.
    /// </summary>
    public string PortHint => Transport.Value == SipTransport.Tls ? "Padrão 5061" : "Padrão 5060";

    public void Load(SipAccountSettings s)
    {
        AccountName = s.AccountName;
        Server = s.Server;
        Extension = s.Extension;
        AuthUsername = s.AuthUsername;
        DisplayName = s.DisplayName;
        // A stored port of zero or less shows as an empty field, which BuildSettings maps back to
        // 0.
        PortText = s.Port > 0 ? s.Port.ToString() : "";
        OutboundProxy = s.OutboundProxy;
        StunServer = s.StunServer;
        // First throws InvalidOperationException when no option carries the stored value; only the
        // codec lookup below has a fallback.
        Transport = Transports.First(t => t.Value == s.Transport);
        Encryption = Encryptions.First(e => e.Value == s.MediaEncryption);
        // The match ignores case, so a stored "OPUS" selects the "opus" option.
        Codec = Codecs.FirstOrDefault(c => string.Equals(c.Value, s.PreferredCodec, StringComparison.OrdinalIgnoreCase)) ?? Codecs[0];
        EncryptionMandatory = s.MediaEncryptionMandatory;
        AutoRegister = s.AutoRegister;
        VerifyTlsCertificate = s.VerifyTlsCertificate;
        EnableIce = s.EnableIce;
        HasStoredPassword = !string.IsNullOrEmpty(_credentials.LoadPassword());
        // Volumes: restaura só o valor persistido; a aplicação efetiva no engine
        // acontece em RefreshDevices, depois de o áudio estar realmente iniciado.
        if (int.TryParse(_settingsRepo.GetValue("audio.playback"), out var pv)) _playbackVolume = pv;
        if (int.TryParse(_settingsRepo.GetValue("audio.mic"), out var mv)) _microphoneVolume = mv;
    }

    /// <summary>Monta as configurações a partir da tela (sem alterar o estado atual).</summary>
    public SipAccountSettings BuildSettings()
    {
        // Port mapping: blank gives 0 (transport default), "5070" gives 5070, and "abc" gives -1.
        // TryParse leaves port at 0 on failure, which is why -1 is assigned explicitly.
        int port = 0;
        // Vazio = usa a porta padrão do transporte (5060 UDP/TCP, 5061 TLS).
        if (!string.IsNullOrWhiteSpace(PortText) && !int.TryParse(PortText.Trim(), out port))
            port = -1; // força falha de validação
        return new SipAccountSettings
        {
            AccountName = AccountName.Trim(),
            Server = Server.Trim(),
            Extension = Extension.Trim(),
            AuthUsername = AuthUsername.Trim(),
            DisplayName = DisplayName.Trim(),
            Port = port,
            Transport = Transport.Value,
            OutboundProxy = OutboundProxy.Trim(),
            PreferredCodec = Codec.Value,
            MediaEncryption = Encryption.Value,
            MediaEncryptionMandatory = EncryptionMandatory,
            AutoRegister = AutoRegister,
            VerifyTlsCertificate = VerifyTlsCertificate,
            StunServer = StunServer.Trim(),
            EnableIce = EnableIce,
        };
    }

    /// <summary>Valida e salva; devolve <c>true</c> se ficou tudo consistente.</summary>
    public bool Save(bool registerNow)
    {
        // Messages are reset on every attempt so errors from an earlier save disappear.
        Errors.Clear();
        StatusMessage = "";
        var settings = BuildSettings();

        // The validator sees the typed password and whether one is stored; on any issue, each
        // Message is listed and nothing is saved or applied.
        var issues = AccountSettingsValidator.Validate(settings, Password, HasStoredPassword);
        if (issues.Count > 0)
        {
            foreach (var i in issues)
                Errors.Add(i.Message);
            StatusMessage = "Corrija os campos destacados.";
            return false;
        }

        try
        {
            // The account is saved before the password, so if storing the password throws, the
            // account change is already persisted and the catch reports the failure.
            _settingsRepo.SaveAccount(settings);
            if (!string.IsNullOrEmpty(Password))
            {
                _credentials.SavePassword(Password);
                HasStoredPassword = true;
            }

            // A senha fica no armazenamento de credenciais; em memória só ao aplicar ao engine.
            var effectivePassword = !string.IsNullOrEmpty(Password) ? Password : _credentials.LoadPassword() ?? "";
            // Cleared right after use, so a later save with a blank box reuses the stored
            // password.
            Password = "";

            _apply(settings, effectivePassword);
            // Only the test-connection command registers immediately; a plain save leaves
            // registration to whatever the apply callback does.
            if (registerNow) _engine.Register();

            StatusMessage = registerNow
                ? "Configuração salva. Testando registro…"
                : "Configuração salva.";
            // Rebuilds device lists and re-pushes volumes after the new configuration has been
            // applied.
            RefreshDevices();
            return true;
        }
        catch (Exception ex)
        {
            Errors.Add("Não foi possível aplicar a configuração: " + ex.Message);
            StatusMessage = "Falha ao salvar.";
            return false;
        }
    }

    /// <summary>
    /// Engine errors become a status message instead of propagating, so a setter or refresh
    /// continues; each failure overwrites the previous status.
    /// </summary>
    private void TryEngine(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            StatusMessage = "Áudio: " + ex.Message;
        }
    }

    // --- Inicialização com o Windows -----------------------------------------
    private readonly IStartupManager? _startup;

    public bool StartupSupported => _startup != null;

    // Sempre pergunta ao gerenciador de inicialização, nunca usa valor em cache:
    // a entrada pode ser alterada por fora (Gerenciador de Tarefas,
    // GPO, outra instalação).
    public bool StartWithWindows
    {
        get => _startup?.IsEnabled ?? false;
        set
        {
            // An unchanged value causes no write to the startup manager.
            if (_startup == null || value == _startup.IsEnabled) return;
            try
            {
                _startup.SetEnabled(value);
            }
            catch (Exception ex)
            {
                StatusMessage = "Não foi possível alterar a inicialização automática: " + ex.Message;
            }
            // Raised even when SetEnabled failed, so the bound control re-reads IsEnabled and
            // shows the real state.
            Raise(nameof(StartWithWindows));
        }
    }
    // --- Fim — Inicialização -------------------------------------------------
}

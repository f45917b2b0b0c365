using JalvoTia.Core.Abstractions;
using JalvoTia.Core.Models;
using JalvoTia.Core.Services;
using JalvoTia.Presentation.Mvvm;

namespace JalvoTia.Presentation.ViewModels;

/// <summary>Sections of the soft-phone window (a left rail switches between them).</summary>
public enum AppSection
{
    Dialer,
    Calls,
    History,
    Account,
}

/// <summary>
/// Root view model: shows the active section, surfaces the registration status and
/// wires the sections together (quick-dial after a call, ring-notification on incoming
/// calls, account switching without tearing down calls in progress).
/// </summary>
public sealed class ShellViewModel : ObservableObject
{
    private readonly ISipEngine _engine;
    private readonly ISettingsRepository _settingsRepo;
    private readonly ICredentialStore _credentials;
    private SipAccountSettings _settings;
    private AppSection _section;
    private RegistrationSnapshot _registration = RegistrationSnapshot.Disconnected;

    public ShellViewModel(
        ISipEngine engine,
        CallSessionManager manager,
        ISettingsRepository settingsRepo,
        ICredentialStore credentials,
        ICallHistoryRepository history,
        IClock clock,
        IUiServices ui,
        string version,
        IStartupManager startup = null)
    {
        _engine = engine;
        _settingsRepo = settingsRepo;
        _credentials = credentials;
        // A missing stored account falls back to empty settings, so the title and subtitle getters
        // can read _settings without a null check.
        _settings = settingsRepo.LoadAccount() ?? new SipAccountSettings();
        Version = version;
        InstallationId = settingsRepo.GetOrCreateInstallationId();

        Calls = new CallsViewModel(manager, clock, ui);
        // The dialer gets a getter rather than a copy so it always sees the account swapped in by
        // ApplySettings.
        Dialer = new DialerViewModel(manager, history, ui, () => _settings);
        History = new HistoryViewModel(history, manager, ui);
        Account = new AccountViewModel(settingsRepo, credentials, engine, ApplySettings, startup);
        // The rail's badge follows every history reload, a confirmed clear included.
        History.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(HistoryViewModel.MissedCount)) Raise(nameof(MissedBadge)); };

        NavigateCommand = new RelayCommand(p =>
        {
            // Accepts either the enum itself or its name as a string, which lets a view pass a
            // plain command parameter; anything else is ignored.
            if (p is AppSection section)
                Section = section;
            else if (Enum.TryParse<AppSection>(p?.ToString(), out var parsed))
                Section = parsed;
        });
        ToggleRegistrationCommand = new RelayCommand(ToggleRegistration, () => _engine.IsStarted);

        // Events from the engine and manager may arrive off the UI thread; the handlers only
        // assign properties and raise notifications.
        _engine.RegistrationChanged += (_, r) => Registration = r;
        // Any incoming call switches the window to Calls, even when the user is on another page.
        manager.IncomingCall += (_, _) => Section = AppSection.Calls; // jump to the call
        manager.CallsChanged += (_, _) => Raise(nameof(CallCountBadge));
        manager.CallEnded += (_, _) =>
        {
            Dialer.ReloadQuickDial();
        };
    }

    public string Version { get; }
    public string InstallationId { get; }

    public CallsViewModel Calls { get; }
    public DialerViewModel Dialer { get; }
    public HistoryViewModel History { get; }
    public AccountViewModel Account { get; }

    public AppSection Section
    {
        get => _section;
        set
        {
            // Re-selecting the current section does nothing, so History is not reloaded and
            // devices are not refreshed on a repeat click.
            if (!Set(ref _section, value)) return;
            Raise(nameof(CurrentPage));
            if (value == AppSection.History) History.Reload();
            if (value == AppSection.Account) Account.RefreshDevices();
        }
    }

    public object CurrentPage => Section switch
    {
        AppSection.Calls => Calls,
        AppSection.History => History,
        AppSection.Account => Account,
        _ => Dialer,
    };

    public RegistrationSnapshot Registration
    {
        get => _registration;
        private set
        {
            // The four derived properties are raised only when the snapshot really changes, which
            // depends on how RegistrationSnapshot compares for equality.
            if (!Set(ref _registration, value)) return;
            Raise(nameof(RegistrationStatus));
            Raise(nameof(RegistrationText));
            Raise(nameof(RegistrationDetail));
            Raise(nameof(IsRegistered));
        }
    }

    public RegistrationStatus RegistrationStatus => Registration.Status;
    public string RegistrationText => Formatting.Registration(Registration.Status);
    public string RegistrationDetail => Registration.Detail;
    public bool IsRegistered => Registration.Status == RegistrationStatus.Connected;

    /// <summary>
    /// With a blank display name the title reads "Ramal · &lt;extension&gt;".
    /// </summary>
    public string AccountTitle => _settings.IsConfigured
        ? (string.IsNullOrWhiteSpace(_settings.DisplayName)
            ? "Ramal" : _settings.DisplayName) + " · " + _settings.Extension
        : "Ramal não configurado";

    public string AccountSubtitle => _settings.IsConfigured
        ? _settings.Server + " · " + SipAddressing.TransportParam(_settings.Transport).ToUpperInvariant()
        : "Abra Configurações";

    /// <summary>
    /// An empty string hides the badge when the count is zero.
    /// </summary>
    public string CallCountBadge => Calls.Count > 0 ? Calls.Count.ToString() : "";
    public string MissedBadge => History.MissedCount > 0 ? History.MissedCount.ToString() : "";

    public RelayCommand NavigateCommand { get; }
    public RelayCommand ToggleRegistrationCommand { get; }

    /// <summary>
    /// Applies the stored account and stored password (called at startup).
    /// Returns whether registration attempt is in progress (not whether it succeeded —
    /// registration is asynchronous and reported through <see cref="Registration"/>).
    /// </summary>
    public bool Initialize()
    {
        string password = _credentials.LoadPassword();
        // A configured account with no saved password is treated the same as a first run.
        if (!_settings.IsConfigured || string.IsNullOrEmpty(password))
        {
            Section = AppSection.Account; // first run / account incomplete: guide the user
            return false;
        }
        _engine.Start(_settings, password);
        // The snapshot is read right after Start because a status change raised before this point
        // may already be past.
        Registration = _engine.Registration;
        Account.RefreshDevices();
        return true;
    }

    /// <summary>Drives periodic refresh of the calls section.</summary>
    public void Tick()
    {
        Calls.Tick();
    }

    private void ApplySettings(SipAccountSettings settings, string password)
    {
        _settings = settings;

        // Never tear down calls in progress: applying a new account only changes the
        // identity used for new calls/registration (see ISipEngine.ApplyAccount).
        if (_engine.IsStarted)
            _engine.ApplyAccount(settings, password);
        else
            _engine.Start(settings, password);

        // Raised by hand because AccountTitle and AccountSubtitle are computed from _settings,
        // which has no setter that notifies.
        Raise(nameof(AccountTitle));
        Raise(nameof(AccountSubtitle));
        // After the first Start, IsStarted flips, so the toggle command must re-check CanExecute.
        ToggleRegistrationCommand.NotifyCanExecuteChanged();
        // Assigning the same value is meant to re-evaluate Call for the new account; the dialer's
        // setter decides whether that actually raises anything.
        Dialer.Input = Dialer.Input; // re-evaluate Call
    }

    private void ToggleRegistration()
    {
        // Registering counts as on, so a click while an attempt is pending cancels it instead of
        // starting another.
        if (Registration.Status is RegistrationStatus.Connected or RegistrationStatus.Registering)
            _engine.Unregister();
        else
            _engine.Register();
    }

    /// <summary>Clean shutdown: stop the engine.</summary>
    public void Shutdown()
    {
        // Stop errors are swallowed so window shutdown always completes.
        try { _engine.Stop(); } catch { /* best effort */ }
    }
}

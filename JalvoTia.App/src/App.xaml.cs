/*
 * Composition root of the WPF softphone. On startup it claims a session-wide named mutex so only
 * one instance runs. It then opens the SQLite database and builds the repositories, credential
 * store, Linphone engine, call manager and shell view model, and wires them to the main window and
 * tray icon. Afterwards two dispatcher timers drive the app: one pumps the SIP engine every 20 ms
 * on the UI thread, and the other ticks the shell each second. Leaving goes through
 * ExitApplication, which confirms active calls, stops the timers and disposes the services before
 * Shutdown. OnExit then disposes the mutex.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using JalvoTia.App.Services;
using JalvoTia.Core.Abstractions;
using JalvoTia.Core.Services;
using JalvoTia.Infrastructure;
using JalvoTia.Infrastructure.Repositories;
using JalvoTia.Infrastructure.Security;
using JalvoTia.Infrastructure.Sqlite;
using JalvoTia.Presentation.Mvvm;
using JalvoTia.Presentation.ViewModels;
using JalvoTia.Sip.Linphone;

namespace JalvoTia.App;

// MVVM-pragmático: views em XAML code-behind muito finos; toda a lógica está no Core/Presentation
// (testáveis sem WPF). O motor (ISipEngine) e a base vivem aqui, na composição raiz.
public partial class App : Application
{
    /// <summary>
    /// The "Local\" prefix scopes the Windows mutex to the current logon session, so the
    /// single-instance check applies per session.
    /// </summary>
    private const string SingleInstanceName = @"Local\JalvoTia.Softphone.SingleInstance";

    private Mutex? _singleInstance;
    private SqliteDatabase? _db;
    private LinphoneSipEngine? _engine;
    private CallSessionManager? _manager;
    private ShellViewModel? _shell;
    private DispatcherTimer? _iterateTimer;
    private DispatcherTimer? _clockTimer;
    private TrayIcon? _tray;

    public static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Instância única — presença/status é machine-local (evita dois telefones disputando o ramal).
        _singleInstance = new Mutex(true, SingleInstanceName, out var owned);
        // When another process already holds the mutex, owned is false and the app quits before
        // creating any service, so the second copy never opens the database or the SIP engine.
        if (!owned)
        {
            MessageBox.Show("O JalvoTia Softphone já está aberto (veja o ícone na bandeja).",
                "JalvoTia Softphone", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Hooked before composition so that later dispatcher exceptions, from timers or bindings,
        // become a notice instead of ending the process.
        DispatcherUnhandledException += OnUnhandledException;
        try
        {
            var paths = new AppPaths();
            _db = LocalDatabase.Open(paths.DatabaseFile);
            var settingsRepo = new SqliteSettingsRepository(_db);
            var historyRepo = new SqliteCallHistoryRepository(_db);

            // The installation id is read or created before the credential store because the store
            // receives it together with the secrets directory.
            var installationId = settingsRepo.GetOrCreateInstallationId();
            ICredentialStore credentialStore = new DpapiCredentialStore(paths.SecretsDirectory, installationId);

            IClock clock = new SystemClock();
            _engine = new LinphoneSipEngine(new LinphoneEngineOptions
            {
                DataDirectory = paths.SipDirectory,
                LogDirectory = paths.LogsDirectory,
                UserAgentVersion = Version
            });

            var startup = new WindowsStartupManager();
            // Repara um "Iniciar com o Windows" apontando para um caminho antigo (ex.: instalação movida).
            try { startup.RepairPathIfEnabled(); } catch (Exception ex) { Debug.WriteLine($"[startup] {ex.Message}"); }

            // Autostart passa "--minimized" para ir direto para a bandeja.
            var startMinimized = e.Args.Contains(WindowsStartupManager.MinimizedArg, StringComparer.OrdinalIgnoreCase);

            var window = new MainWindow();
            var ui = new WpfUiServices(window);
            // The account is supplied through a lambda, so each call reads the currently saved
            // settings, or an empty SipAccountSettings when none is stored.
            _manager = new CallSessionManager(_engine, historyRepo, clock,
                () => settingsRepo.LoadAccount() ?? new JalvoTia.Core.Models.SipAccountSettings());
            _shell = new ShellViewModel(_engine, _manager, settingsRepo, credentialStore, historyRepo, clock, ui, Version, startup);

            // The shell is attached before Initialize because NotifyIncomingCall ignores calls
            // while no shell is attached.
            ui.AttachShell(_shell);
            window.DataContext = _shell;
            // The tray's "Sair" item and the window's ExitRequested both lead to ExitApplication,
            // so every real exit takes the same confirmation and cleanup path.
            _tray = new TrayIcon(window, ExitApplication);
            ui.Tray = _tray;
            window.ExitRequested += ExitApplication;
            MainWindow = window;
            // With --minimized the window is built but not shown, which leaves only the tray icon.
            if (!startMinimized)
                window.Show();

            // Iteração do motor do Linphone (~50 pps) — mantém as chamadas/mensagens fluindo.
            _iterateTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(20) };
            // A 20 ms interval gives about 50 iterations per second, and running on the dispatcher
            // means anything Iterate raises synchronously happens on the UI thread.
            _iterateTimer.Tick += (_, _) => SafeIterate();
            _iterateTimer.Start();

            // Relógio das chamadas ativas/retidas.
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (_, _) => _shell?.Tick();
            _clockTimer.Start();

            try
            {
                // Initialize reports whether an account exists. On first run the window is forced
                // visible even under --minimized so the account can be registered.
                var hasAccount = _shell.Initialize();
                if (!hasAccount && !window.IsVisible)
                    window.Show(); // primeira execução: aparece para o cadastro
            }
            catch (DllNotFoundException ex)
            {
                ui.ShowError("Motor SIP indisponível: biblioteca nativa do Linphone não encontrada. " +
                    $"Execute windows\\tools\\fetch-linphone-sdk.ps1 e recompile. Detalhe: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Falha ao iniciar o JalvoTia Softphone:\n\n" + ex.Message,
                "JalvoTia Softphone", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// A DllNotFoundException stops the iterate timer for good instead of failing 50 times a
    /// second. Other errors only go to debug output, and the next tick tries again.
    /// </summary>
    private void SafeIterate()
    {
        try { _engine?.Iterate(); }
        catch (DllNotFoundException) { _iterateTimer?.Stop(); }
        catch (Exception ex) { Debug.WriteLine($"[iterate] {ex.Message}"); }
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the app alive. The message appears only if the main
        // window is a MainWindow.
        e.Handled = true;
        (MainWindow as MainWindow)?.ShowNotice("Erro inesperado: " + e.Exception.Message, isError: true);
    }

    private void ExitApplication()
    {
        var manager = _manager;
        // With calls in progress the user must confirm. Answering No returns and leaves everything
        // running.
        if (manager != null && manager.Calls.Count > 0)
        {
            var result = MessageBox.Show(
                $"Há {manager.Calls.Count} chamada(s) em andamento. Encerrar todas e sair?",
                "JalvoTia Softphone", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
                return;
            manager.HangupAll();
        }

        // Timers stop first so no tick runs against disposed objects. Disposing the tray sets
        // AllowClose, so the window closing during Shutdown is no longer turned into a hide.
        _iterateTimer?.Stop();
        _clockTimer?.Stop();
        _shell?.Shutdown();
        _manager?.Dispose();
        _tray?.Dispose();
        _db?.Dispose();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposed here so the handle is also released on the failed-startup and second-instance
        // shutdown paths.
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}

/*
 * Implements the view models' UI services on top of the main window. Errors become notices,
 * confirmations use a Yes/No message box, and incoming calls get one popup each, tracked by call
 * id, plus a tray balloon and a taskbar flash.
 */
using System.Windows;
using JalvoTia.Presentation.Mvvm;
using JalvoTia.Presentation.ViewModels;

namespace JalvoTia.App.Services;

public sealed class WpfUiServices : IUiServices
{
    private readonly MainWindow _window;
    /// <summary>
    /// Holds at most one popup per call id. An entry is removed whenever its popup closes, for any
    /// reason.
    /// </summary>
    private readonly Dictionary<string, IncomingCallWindow> _popups = new();
    private ShellViewModel? _shell;

    public WpfUiServices(MainWindow window) => _window = window;

    public TrayIcon? Tray { get; set; }

    public void AttachShell(ShellViewModel shell) => _shell = shell;

    public void ShowError(string message) => _window.ShowNotice(message, isError: true);

    public bool Confirm(string message)
        => MessageBox.Show(_window, message, "JalvoTia Softphone",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public void NotifyIncomingCall(string callId, string title, string number)
    {
        // Repeated notifications for the same call, and any notification before AttachShell, are
        // ignored. The call must already be in the shell's list.
        if (_shell is null || _popups.ContainsKey(callId))
            return;
        var call = _shell.Calls.Items.FirstOrDefault(i => i.CallId == callId);
        if (call is null)
            return;

        var popup = new IncomingCallWindow(call, () => _window.BringToFront());
        popup.Closed += (_, _) => _popups.Remove(callId);
        _popups[callId] = popup;
        popup.Show();

        Tray?.ShowBalloon("Chamada recebida",
            string.IsNullOrWhiteSpace(title) ? number : $"{title} ({number})");
        // The taskbar only flashes when the main window is not the active window.
        if (!_window.IsActive)
            _window.FlashTaskbar();
    }

    public void DismissIncomingCall(string callId)
    {
        // The entry is removed before Close, so the Closed handler's own Remove finds nothing and
        // does no harm.
        if (_popups.Remove(callId, out var popup))
            popup.Close();
    }
}

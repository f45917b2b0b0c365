using JalvoTia.Infrastructure.Security;
using JalvoTia.Presentation.Mvvm;
using JalvoTia.Presentation.ViewModels;

namespace JalvoTia.Tests;

/// <summary>
/// Captures what the view models send to the UI so tests can assert on it.
/// </summary>
public sealed class RecordingUi : IUiServices
{
    public readonly List<string> Errors = [];
    public readonly List<(string CallId, string Title, string Number)> Incoming = [];
    public readonly List<string> Dismissed = [];
    public bool ConfirmAnswer;

    public void ShowError(string message) => Errors.Add(message);
    /// <summary>
    /// Confirm returns ConfirmAnswer, which is false by default, so confirmation-gated actions are
    /// refused unless a test sets it.
    /// </summary>
    public bool Confirm(string message) => ConfirmAnswer;
    public void NotifyIncomingCall(string callId, string title, string number) => Incoming.Add((callId, title, number));
    public void DismissIncomingCall(string callId) => Dismissed.Add(callId);
}

public sealed class RecordingStartup : IStartupManager
{
    public bool IsEnabled { get; private set; }
    public void SetEnabled(bool enabled) => IsEnabled = enabled;
}

/// <summary>The ShellViewModel composed over the engine rig as App.OnStartup composes it.</summary>
public sealed class ShellRig : EngineRig
{
    public readonly InMemoryCredentialStore Credentials = new();
    public readonly RecordingUi Ui = new();
    public readonly RecordingStartup Startup = new();
    public readonly ShellViewModel Shell;

    /// <param name="saved">Whether an account and its password are stored before start.</param>
    public ShellRig(bool saved = true)
    {
        if (saved)
        {
            // Both the account and the password are stored, so Initialize can start the engine.
            Settings.SaveAccount(Account);
            Credentials.SavePassword(Password);
        }
        Shell = new ShellViewModel(Engine, Manager, Settings, Credentials, History, Clock, Ui, "1.0.0", Startup);
    }

    /// <summary>Starts as App does and lets the registration complete.</summary>
    public ShellRig Started()
    {
        Shell.Initialize();
        // Two iterations let registration reach Connected.
        Iterate(2);
        return this;
    }

    /// <summary>
    /// Single throws unless exactly one row has this number.
    /// </summary>
    public CallItemViewModel Row(string number) => Shell.Calls.Items.Single(i => i.Number == number);

    public CallItemViewModel Dial(string number, bool answered = true)
    {
        Shell.Dialer.Input = number;
        Shell.Dialer.CallCommand.Execute(null);
        // Two iterations reach ringing. The far side then answers only when answered is true.
        Iterate(2);
        if (answered) LastRemote.RemoteAnswer();
        return Row(number);
    }
}

/*
 * Drives the view models the way a user would, through ShellRig. Tests execute commands, set
 * properties and pump the engine with Iterate between steps. They check what the UI shows
 * (section, titles, state texts, badges), what the recording UI services captured, and what
 * reached the settings, credentials, history and engine. The first two tests start with no saved
 * account to cover first-run setup. The rest use Started(), which initializes the shell and lets
 * registration finish.
 */
using JalvoTia.Core.Models;
using JalvoTia.Presentation.ViewModels;

namespace JalvoTia.Tests;

public class PresentationJobTests
{
    [Fact]
    public void Start_opens_account_on_first_run_and_starts_the_engine_when_saved()
    {
        using (var first = new ShellRig(saved: false))
        {
            // With no saved account, Initialize returns false and opens the Account page. The
            // engine stays stopped.
            Assert.False(first.Shell.Initialize());
            Assert.Equal(AppSection.Account, first.Shell.Section);
            Assert.Same(first.Shell.Account, first.Shell.CurrentPage);
            Assert.False(first.Engine.IsStarted);
            Assert.Equal("Ramal não configurado", first.Shell.AccountTitle);
        }
        using var rig = new ShellRig();
        // With an account and password saved, Initialize starts the engine and lands on the
        // dialer. The subtitle joins the server and the transport.
        Assert.True(rig.Shell.Initialize());
        Assert.True(rig.Engine.IsStarted);
        Assert.Equal(AppSection.Dialer, rig.Shell.Section);
        Assert.Equal("Ramal · 200", rig.Shell.AccountTitle);
        Assert.Equal("pbx.local · UDP", rig.Shell.AccountSubtitle);
        // Initialization already filled the audio device lists.
        Assert.NotEmpty(rig.Shell.Account.Inputs);
    }

    [Fact]
    public void Account_save_validates_stores_starts_registers_and_toggles()
    {
        using var rig = new ShellRig(saved: false);
        rig.Shell.Initialize();
        var account = rig.Shell.Account;
        account.Extension = "200";
        // With the server and password missing, both errors are listed in that order. Nothing is
        // stored and the engine is not started.
        account.SaveCommand.Execute(null);
        Assert.Equal(["Informe o servidor SIP (IP ou domínio).", "Informe a senha do ramal."], account.Errors);
        Assert.Null(rig.Settings.LoadAccount());
        Assert.False(rig.Engine.IsStarted);

        account.Server = "pbx.local";
        account.DisplayName = "Recepção";
        account.Password = "segredo-1";
        // A valid save stores the account in settings and the password in the credential store,
        // then starts the engine. The title now leads with the display name.
        account.SaveCommand.Execute(null);
        Assert.Empty(account.Errors);
        Assert.Equal("pbx.local", rig.Settings.LoadAccount()!.Server);
        Assert.Equal("segredo-1", rig.Credentials.LoadPassword());
        Assert.True(rig.Engine.IsStarted);
        Assert.Equal("Recepção · 200", rig.Shell.AccountTitle);
        // Each iteration advances registration one step, Registering and then Connected, as
        // RegistrationText shows.
        rig.Iterate();
        Assert.Equal("Registrando", rig.Shell.RegistrationText);
        rig.Iterate();
        Assert.Equal("Conectado", rig.Shell.RegistrationText);
        Assert.True(rig.Shell.IsRegistered);

        // Toggling while registered unregisters, and one iteration reaches Disconnected.
        rig.Shell.ToggleRegistrationCommand.Execute(null);
        rig.Iterate();
        Assert.Equal("Desconectado", rig.Shell.RegistrationText);

        // Test connection saves again and re-registers. Two iterations bring the status back to
        // Connected.
        account.TestConnectionCommand.Execute(null);
        Assert.Equal("Configuração salva. Testando registro…", account.StatusMessage);
        rig.Iterate(2);
        Assert.Equal("Conectado", rig.Shell.RegistrationText);

        // The setter reaches the startup manager immediately.
        account.StartWithWindows = true;
        Assert.True(rig.Startup.IsEnabled);
    }

    [Fact]
    public void Dial_from_keypad_shows_hint_pending_text_cancels_and_fills_quick_dial()
    {
        using var rig = new ShellRig().Started();
        var dialer = rig.Shell.Dialer;
        // Keys are appended to the input, and the hint shows the full URI built with the account
        // server.
        foreach (var key in "201") dialer.KeyCommand.Execute(key.ToString());
        Assert.Equal("sip:201@pbx.local", dialer.DestinationHint);
        // Calling clears the input and shows a calling text. After two iterations, the text
        // changes to the ringing text.
        dialer.CallCommand.Execute(null);
        Assert.Equal("", dialer.Input);
        Assert.Equal("Chamando 201…", dialer.PendingText);
        rig.Iterate(2);
        Assert.Equal("Tocando em 201…", dialer.PendingText);
        Assert.True(dialer.CancelCommand.CanExecute(null));
        // Cancelling a ringing call records it as Cancelled and adds the number to quick dial.
        dialer.CancelCommand.Execute(null);

        Assert.False(dialer.HasPendingCall);
        Assert.Equal(CallOutcome.Cancelled, rig.History.GetRecent().Single().Outcome);
        Assert.Equal("201", Assert.Single(dialer.QuickDial).Number);
        // An input with these extra characters leaves CallCommand disabled.
        dialer.Input = "2 0<1";
        Assert.False(dialer.CallCommand.CanExecute(null));
    }

    [Fact]
    public void Incoming_call_notifies_opens_calls_and_is_answered_or_declined()
    {
        using var rig = new ShellRig().Started();
        // An incoming call is sent to the UI as call id, title and number, and the shell switches
        // to the Calls section.
        rig.Core.ReceiveCall("\"Ana\" <sip:300@pbx.local>");
        var row = rig.Row("300");
        Assert.Equal((row.CallId, "Ana", "300"), Assert.Single(rig.Ui.Incoming));
        Assert.Equal(AppSection.Calls, rig.Shell.Section);
        Assert.True(row.IsIncoming);
        // Answering clears IsIncoming, and the row shows the in-conversation text.
        row.AnswerCommand.Execute(null);
        Assert.Equal("Em conversa", row.StateText);
        Assert.False(row.IsIncoming);

        rig.Core.ReceiveCall("sip:301@pbx.local");
        var other = rig.Row("301");
        // Declining dismisses the notification and writes a Rejected row. The badge counts the one
        // call still live.
        other.DeclineCommand.Execute(null);
        Assert.Contains(other.CallId, rig.Ui.Dismissed);
        Assert.Equal(CallOutcome.Rejected, rig.History.GetRecent().Single().Outcome);
        Assert.Equal("1", rig.Shell.CallCountBadge);
    }

    [Fact]
    public void In_call_controls_hold_mute_dtmf_switch_hangup_all_and_end_reason()
    {
        using var rig = new ShellRig().Started();
        var first = rig.Dial("201");
        rig.Clock.Now += TimeSpan.FromSeconds(65);
        // The 65 s step shows as 01:05 (mm:ss) once Tick refreshes the rows.
        rig.Shell.Tick();
        Assert.Equal("01:05", first.DurationText);
        first.HoldCommand.Execute(null);
        Assert.Equal((true, "Em espera"), (first.IsOnHold, first.StateText));
        first.HoldCommand.Execute(null);
        Assert.True(first.IsActive);
        first.MuteCommand.Execute(null);
        Assert.True(first.IsMuted);
        // During a call, keypad digits go to the active call as DTMF rather than into the input.
        // This holds after the switch as well, as the log checks at the end show.
        rig.Shell.Dialer.KeyCommand.Execute("5");
        Assert.Equal("", rig.Shell.Dialer.Input);

        var second = rig.Dial("202");
        Assert.True(first.IsOnHold && second.IsActive);
        rig.Shell.Dialer.KeyCommand.Execute("6");
        Assert.Equal("", rig.Shell.Dialer.Input);
        first.SwitchToCommand.Execute(null);
        Assert.True(first.IsActive && second.IsOnHold);
        // HangupAll ends every row, held or active.
        rig.Shell.Calls.HangupAllCommand.Execute(null);
        Assert.Empty(rig.Shell.Calls.Items);

        rig.Dial("203", answered: false);
        // An unanswered dial that the far side ends as busy gives LastEndedMessage in the form
        // "number: reason text".
        rig.LastRemote.RemoteEnd(Linphone.Reason.Busy);
        Assert.Equal("203: Ocupado", rig.Shell.Calls.LastEndedMessage);
        rig.Engine.Stop();
        Assert.Contains("DTMF 5", rig.ReadLog());
        Assert.Contains("DTMF 6", rig.ReadLog());
    }

    [Fact]
    public void Transfer_blind_to_typed_number_and_attended_to_another_row()
    {
        using var rig = new ShellRig().Started();
        var calls = rig.Shell.Calls;
        rig.Dial("201");
        // A blind transfer stays disabled until a target is typed.
        Assert.False(calls.TransferBlindCommand.CanExecute(null));
        calls.TransferTarget = "400";
        calls.TransferBlindCommand.Execute(null);
        Assert.Empty(calls.Items);
        // The row is gone after the transfer, so the selection is cleared too.
        Assert.Null(calls.Selected);

        // This attempt is refused through ShowError and nothing is transferred. The next attempt
        // sets Selected to a row other than the target.
        calls.TransferAttendedCommand.Execute(rig.Dial("202"));
        Assert.Equal(["Escolha outra chamada como destino da transferência."], rig.Ui.Errors);
        var target = rig.Dial("203");
        calls.Selected = rig.Row("202");
        calls.TransferAttendedCommand.Execute(target);
        Assert.Empty(calls.Items);
        // Three history rows are expected: the blind-transferred 201 plus 202 and 203.
        Assert.Equal(3, rig.History.GetRecent().Count);
    }

    [Fact]
    public void History_filters_calls_back_clears_on_confirmation_and_counts_missed()
    {
        using var rig = new ShellRig().Started();
        rig.Core.ReceiveCall("\"Ana\" <sip:300@pbx.local>");
        // A ringing incoming call ended by the far side becomes a missed call and sets MissedBadge
        // to 1.
        rig.LastRemote.RemoteEnd(Linphone.Reason.None);
        rig.Dial("201");
        rig.Shell.Calls.HangupAllCommand.Execute(null);
        Assert.Equal("1", rig.Shell.MissedBadge);

        var history = rig.Shell.History;
        // The filter matches the missed call's display name regardless of case.
        history.Filter = "an";
        var missed = Assert.Single(history.Items);
        Assert.Equal(("Ana", "Perdida", "Entrada"), (missed.Title, missed.Kind, missed.DirectionText));
        history.Filter = "";
        // Newest first: the outgoing call, then the missed one.
        Assert.Equal(["Realizada", "Perdida"], history.Items.Select(i => i.Kind));

        // Call back dials the stored remote URI of the history row.
        history.CallBackCommand.Execute(missed);
        Assert.Equal("sip:300@pbx.local", rig.Manager.Calls.Single().RemoteUri);
        rig.Shell.Calls.HangupAllCommand.Execute(null);

        // ConfirmAnswer starts false, so Clear is refused and the three rows stay, the call-back
        // included.
        history.ClearCommand.Execute(null);
        Assert.Equal(3, history.Items.Count);
        rig.Ui.ConfirmAnswer = true;
        var announced = new List<string>();
        rig.Shell.PropertyChanged += (_, e) => announced.Add(e.PropertyName);
        // A confirmed clear empties both the list and the store, and raises a change for
        // MissedBadge.
        history.ClearCommand.Execute(null);
        Assert.Empty(history.Items);
        Assert.Empty(rig.History.GetRecent());
        Assert.Contains(nameof(ShellViewModel.MissedBadge), announced);
        Assert.Equal("", rig.Shell.MissedBadge);
    }

    [Fact]
    public void Audio_choices_are_stored_and_restored_by_a_new_account_view_model()
    {
        using var rig = new ShellRig().Started();
        var account = rig.Shell.Account;
        account.RefreshDevices();
        Assert.Equal(2, account.Inputs.Count);
        Assert.Equal(2, account.Outputs.Count);
        var headset = account.Inputs.Single(d => d.IsHeadset);
        account.SelectedInput = headset;
        account.SelectedOutput = account.Outputs.Single(d => d.IsHeadset);
        // Changes are saved to settings at once: the chosen input device id, and the volumes as
        // the strings 40 and 70.
        account.PlaybackVolume = 40;
        account.MicrophoneVolume = 70;
        Assert.Equal(headset.Id, rig.Settings.GetValue("audio.input"));
        Assert.Equal(("40", "70"), (rig.Settings.GetValue("audio.playback"), rig.Settings.GetValue("audio.mic")));

        // The engine is changed directly, behind the view model's back.
        rig.Engine.SetInputDevice(account.Inputs.First(d => !d.IsHeadset).Id);
        rig.Engine.PlaybackVolume = 1f;
        var restored = new AccountViewModel(rig.Settings, rig.Credentials, rig.Engine, (_, _) => { });
        // A new view model restores the saved choices and applies them back to the engine, so a
        // stored 40 becomes 0.4.
        restored.RefreshDevices();
        Assert.Equal((headset, headset), (restored.SelectedInput, restored.SelectedOutput));
        Assert.Equal((40.0, 70.0), (restored.PlaybackVolume, restored.MicrophoneVolume));
        Assert.Equal(headset, rig.Engine.CurrentInputDevice);
        Assert.Equal(0.4f, rig.Engine.PlaybackVolume, 0.001f);
    }
}

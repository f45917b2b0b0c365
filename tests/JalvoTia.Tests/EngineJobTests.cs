/*
 * Exercises LinphoneSipEngine and CallSessionManager together through EngineRig. Each test starts
 * the engine, usually registered, and drives the far side through the Linphone core's call
 * objects. It then checks call phases, end reasons, history rows and the SIP log file. Nothing
 * advances until rig.Iterate pumps the engine, so tests count iterations to reach states such as
 * Ringing or Connected. Time moves only through the rig's TestClock, which is what makes recorded
 * durations exact. The mapping test calls LinphoneMapping directly, without an engine.
 */
using JalvoTia.Core.Models;
using JalvoTia.Sip.Linphone;

namespace JalvoTia.Tests;

public class EngineJobTests
{
    [Fact]
    public void Dial_rings_is_answered_and_hangup_records_talk_time()
    {
        using var rig = new EngineRig();
        rig.StartRegistered();
        // Dial returns the session straight away in the Dialing phase. Two engine iterations are
        // what it takes before the session reports Ringing.
        var call = rig.Manager.Dial("201");
        Assert.Equal(CallPhase.Dialing, call.Phase);
        rig.Iterate(2);
        Assert.Equal(CallPhase.Ringing, call.Phase);
        // RemoteAnswer acts on the far side's end of the newest live call. The manager's session
        // is Active right after it, with no Iterate in between.
        rig.LastRemote.RemoteAnswer();
        Assert.Equal(CallPhase.Active, call.Phase);
        // The clock does not move between dial and answer, so this 42 s step is the only elapsed
        // time. The history row's Duration must therefore be exactly 42 s.
        rig.Clock.Now += TimeSpan.FromSeconds(42);
        rig.Manager.Hangup(call.CallId);

        Assert.Empty(rig.Manager.Calls);
        var entry = Assert.Single(rig.History.GetRecent());
        Assert.Equal(("201", "sip:201@pbx.local", CallOutcome.Answered, TimeSpan.FromSeconds(42)),
            (entry.Number, entry.RemoteUri, entry.Outcome, entry.Duration));
    }

    [Fact]
    public void Incoming_call_is_declined_missed_or_answered()
    {
        using var rig = new EngineRig();
        rig.StartRegistered();
        var rung = new List<string>();
        rig.Manager.IncomingCall += (_, c) => rung.Add(c.Title);

        // A quoted display name becomes the call's Title. A bare URI gives its user part instead,
        // as the 301 and 302 entries in the rung list show.
        rig.Core.ReceiveCall("\"Ana\" <sip:300@pbx.local>");
        rig.Manager.Decline(rig.Manager.Calls.Single().CallId);
        rig.Core.ReceiveCall("sip:301@pbx.local");
        // The far side ends this call with Reason.None while it is still ringing, and it is
        // recorded as Missed. The local Decline above is recorded as Rejected.
        rig.LastRemote.RemoteEnd(Linphone.Reason.None);
        rig.Core.ReceiveCall("sip:302@pbx.local");
        var call = rig.Manager.Calls.Single();
        rig.Manager.Answer(call.CallId);

        // IncomingCall fired once per incoming call, including the declined and the missed one.
        Assert.Equal(["Ana", "301", "302"], rung);
        Assert.Equal(CallPhase.Active, call.Phase);
        // GetRecent lists newest first. The answered 302 call is still live, so it has no history
        // row yet.
        Assert.Equal([(CallOutcome.Missed, "301"), (CallOutcome.Rejected, "300")],
            rig.History.GetRecent().Select(e => (e.Outcome, e.Number)));
    }

    [Fact]
    public void In_call_hold_resume_mute_dtmf_and_switch()
    {
        using var rig = new EngineRig();
        rig.StartRegistered();
        var first = rig.DialAnswered("201");
        // ToggleHold flips the session between Active and OnHold. Calling it twice returns the
        // call to Active.
        rig.Manager.ToggleHold(first.CallId);
        Assert.Equal(CallPhase.OnHold, first.Phase);
        rig.Manager.ToggleHold(first.CallId);
        Assert.Equal(CallPhase.Active, first.Phase);
        rig.Manager.ToggleMute(first.CallId);
        // Mute shows both on the session and in the engine's per-call microphone state.
        Assert.True(first.IsMuted && rig.Engine.IsMicrophoneMuted(first.CallId));
        rig.Manager.SendDtmf(first.CallId, '7');
        // A character outside the DTMF set is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => rig.Manager.SendDtmf(first.CallId, 'x'));

        // Answering a second call puts the first one on hold, leaving one Active call.
        var second = rig.DialAnswered("202");
        Assert.Equal((CallPhase.OnHold, CallPhase.Active), (first.Phase, second.Phase));
        // SwitchTo swaps the roles: the chosen call becomes Active and ActiveCall points to it,
        // while the other goes on hold.
        rig.Manager.SwitchTo(first.CallId);
        Assert.Equal((CallPhase.Active, CallPhase.OnHold), (first.Phase, second.Phase));
        Assert.Same(first, rig.Manager.ActiveCall);

        // The log is read after Stop, and the digit sent earlier appears in it as DTMF 7.
        rig.Engine.Stop();
        Assert.Contains("DTMF 7", rig.ReadLog());
    }

    [Fact]
    public void Transfer_blind_and_attended()
    {
        using var rig = new EngineRig();
        rig.StartRegistered();
        var blind = rig.DialAnswered("201");
        // A blind transfer ends the call with Transferred. The REFER's Refer-To URI is built from
        // the target number and the account server.
        rig.Manager.TransferBlind(blind.CallId, "400");
        Assert.Equal(CallEndReason.Transferred, blind.EndReason);
        Assert.Contains("Refer-To: <sip:400@pbx.local>", rig.ReadLog());

        var a = rig.DialAnswered("202");
        var b = rig.DialAnswered("203");
        // Transferring a call to itself is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => rig.Manager.TransferAttended(a.CallId, a.CallId));
        // An attended transfer ends both calls, so no session is left.
        rig.Manager.TransferAttended(a.CallId, b.CallId);
        Assert.Empty(rig.Manager.Calls);
        Assert.All(rig.History.GetRecent(), e => Assert.Equal(CallOutcome.Answered, e.Outcome));
        // Three history rows are expected, one for each of the blind, a and b calls, and all are
        // Answered.
        Assert.Equal(3, rig.History.GetRecent().Count);
    }

    [Fact]
    public void Busy_far_side_fails_and_cancelled_ringing_call_is_cancelled()
    {
        using var rig = new EngineRig();
        rig.StartRegistered();
        var busy = rig.Manager.Dial("201");
        rig.Iterate(2);
        // Ending from the far side with Reason.Busy while ringing gives the Failed phase with
        // EndReason.Busy.
        rig.LastRemote.RemoteEnd(Linphone.Reason.Busy);
        Assert.Equal((CallPhase.Failed, CallEndReason.Busy), (busy.Phase, busy.EndReason));

        var cancelled = rig.Manager.Dial("202");
        rig.Iterate(2);
        // Hanging up our own outgoing call while it rings is recorded as Cancelled, and it is
        // listed ahead of the earlier Failed row.
        rig.Manager.Hangup(cancelled.CallId);
        Assert.Equal([CallOutcome.Cancelled, CallOutcome.Failed], rig.History.GetRecent().Select(e => e.Outcome));
    }

    [Fact]
    public void Registration_registers_goes_manual_unregisters_and_swaps_account()
    {
        using var rig = new EngineRig();
        // A server containing a space is rejected with ArgumentException at Start.
        Assert.Throws<ArgumentException>(() => rig.Engine.Start(EngineRig.Account with { Server = "pbx local" }, EngineRig.Password));
        var seen = new List<RegistrationStatus>();
        // Subscribing before Start is needed to observe the Registering step.
        rig.Engine.RegistrationChanged += (_, r) => seen.Add(r.Status);
        rig.Engine.Start(EngineRig.Account, EngineRig.Password);
        rig.Iterate(2);
        // Two iterations after Start give exactly Registering and then Connected.
        Assert.Equal([RegistrationStatus.Registering, RegistrationStatus.Connected], seen);
        // The Authorization header is masked as *** in the SIP log.
        Assert.Contains("Authorization: ***", rig.ReadLog());

        // After Unregister, one iteration is enough to reach Disconnected. Register then needs two
        // iterations to reach Connected again.
        rig.Engine.Unregister();
        rig.Iterate();
        Assert.Equal(RegistrationStatus.Disconnected, rig.Engine.Registration.Status);
        rig.Engine.Register();
        rig.Iterate(2);
        Assert.Equal(RegistrationStatus.Connected, rig.Engine.Registration.Status);

        // With AutoRegister false, ApplyAccount sets the Manual status immediately. Iterating does
        // not register until Register is called explicitly.
        rig.Engine.ApplyAccount(EngineRig.Account with { Extension = "205", AutoRegister = false }, "outra-senha");
        Assert.Equal(RegistrationStatus.Manual, rig.Engine.Registration.Status);
        rig.Iterate(2);
        Assert.Equal(RegistrationStatus.Manual, rig.Engine.Registration.Status);
        rig.Engine.Register();
        rig.Iterate(2);
        Assert.Equal(RegistrationStatus.Connected, rig.Engine.Registration.Status);
        // The new extension from ApplyAccount is the one used in the From header.
        Assert.Contains("From: <sip:205@pbx.local>", rig.ReadLog());

        // With the core's network marked unreachable, a Register attempt ends in ConnectionError.
        rig.Core.NetworkReachable = false;
        rig.Engine.Register();
        rig.Iterate(2);
        Assert.Equal(RegistrationStatus.ConnectionError, rig.Engine.Registration.Status);
    }

    [Fact]
    public void Audio_devices_are_listed_chosen_and_volume_round_trips()
    {
        using var rig = new EngineRig();
        // The device list is empty before the engine is started.
        Assert.Empty(rig.Engine.GetAudioDevices());
        rig.StartRegistered();
        var devices = rig.Engine.GetAudioDevices();
        var headset = devices.Single(d => d.IsHeadset);
        Assert.True(headset.CanCapture && headset.CanPlay);
        // Two capture and two playback devices are expected, and the headset counts in both lists.
        Assert.Equal(2, devices.Count(d => d.CanCapture));
        Assert.Equal(2, devices.Count(d => d.CanPlay));

        rig.Engine.SetInputDevice(headset.Id);
        rig.Engine.SetOutputDevice(headset.Id);
        Assert.Equal((headset, headset), (rig.Engine.CurrentInputDevice, rig.Engine.CurrentOutputDevice));
        // An unknown device id is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => rig.Engine.SetInputDevice("nenhum"));

        // Linear volume maps to decibels as 20·log10(v): 0.5 gives about -6.02 dB, and reading the
        // volume back gives 0.5.
        rig.Engine.PlaybackVolume = 0.5f;
        Assert.Equal(0.5f, rig.Engine.PlaybackVolume, 0.001f);
        Assert.Equal(-6.02f, rig.Core.PlaybackGainDb, 0.01f);
        rig.Engine.MicrophoneVolume = 0f;
        // Zero volume round-trips as exactly 0, even though its logarithm has no finite value.
        Assert.Equal(0f, rig.Engine.MicrophoneVolume);
    }

    [Fact]
    public void Sip_log_masks_password_digest_and_srtp_key()
    {
        using var rig = new EngineRig();
        // TLS with SRTP makes the INVITE carry an inline SRTP key, which must then be masked in
        // the log.
        rig.StartRegistered(EngineRig.Account with { Transport = SipTransport.Tls, MediaEncryption = MediaEncryptionMode.Srtp });
        rig.Manager.Dial("201");
        // Invokes the process-wide logging listener as the SDK would, with the password embedded
        // in the message text.
        Linphone.LoggingService.Instance.Listener.OnLogMessageWritten!(Linphone.LoggingService.Instance, "app", Linphone.LogLevel.Message,
            $"auth with {EngineRig.Password}");
        rig.Engine.Stop();

        var log = rig.ReadLog();
        Assert.Contains("INVITE sip:201@pbx.local", log);
        Assert.Contains("inline:***", log);
        Assert.Contains("Authorization: ***", log);
        // Library messages are written as "[Level] domain: message", with the password replaced by
        // ***.
        Assert.Contains("[Message] app: auth with ***", log);
        Assert.DoesNotContain(EngineRig.Password, log);
        // No digest response= parameter may reach the log file.
        Assert.DoesNotContain("response=", log);
    }

    [Fact]
    public void Mapping_of_registration_failures_and_end_reasons()
    {
        // An HTTP 401 or Reason.Forbidden maps to AuthenticationError. IOError maps to
        // ConnectionError even with a 503 code, and the Cleared and None states both map to
        // Disconnected.
        Assert.Equal(RegistrationStatus.AuthenticationError, LinphoneMapping.ToRegistrationStatus(Linphone.RegistrationState.Failed, Linphone.Reason.None, 401));
        Assert.Equal(RegistrationStatus.AuthenticationError, LinphoneMapping.ToRegistrationStatus(Linphone.RegistrationState.Failed, Linphone.Reason.Forbidden, 0));
        Assert.Equal(RegistrationStatus.ConnectionError, LinphoneMapping.ToRegistrationStatus(Linphone.RegistrationState.Failed, Linphone.Reason.IOError, 503));
        Assert.Equal(RegistrationStatus.Disconnected, LinphoneMapping.ToRegistrationStatus(Linphone.RegistrationState.Cleared, Linphone.Reason.None, 0));
        Assert.Equal(RegistrationStatus.Disconnected, LinphoneMapping.ToRegistrationStatus(Linphone.RegistrationState.None, Linphone.Reason.None, 0));

        // With Reason.None, the call state decides between Normal and Error. A specific reason
        // overrides the state, for example Declined under End.
        Assert.Equal(CallEndReason.Normal, LinphoneMapping.ToEndReason(Linphone.Reason.None, Linphone.CallState.End));
        Assert.Equal(CallEndReason.Error, LinphoneMapping.ToEndReason(Linphone.Reason.None, Linphone.CallState.Error));
        Assert.Equal(CallEndReason.NoAnswer, LinphoneMapping.ToEndReason(Linphone.Reason.NotAnswered, Linphone.CallState.Error));
        Assert.Equal(CallEndReason.Unauthorized, LinphoneMapping.ToEndReason(Linphone.Reason.Unauthorized, Linphone.CallState.Error));
        Assert.Equal(CallEndReason.Unreachable, LinphoneMapping.ToEndReason(Linphone.Reason.IOError, Linphone.CallState.Error));
        Assert.Equal(CallEndReason.NotFound, LinphoneMapping.ToEndReason(Linphone.Reason.NotFound, Linphone.CallState.Error));
        Assert.Equal(CallEndReason.Declined, LinphoneMapping.ToEndReason(Linphone.Reason.Declined, Linphone.CallState.End));
    }

    [Fact]
    public void Call_limit_refuses_a_dial_and_declines_an_incoming_call()
    {
        // maxCalls 1 lets only a single call exist at a time.
        using var rig = new EngineRig(maxCalls: 1);
        rig.StartRegistered();
        rig.DialAnswered("201");
        // Dialing past the limit throws InvalidOperationException, and its message contains the
        // limit.
        var ex = Assert.Throws<InvalidOperationException>(() => rig.Manager.Dial("202"));
        Assert.Contains("Limite de 1", ex.Message);
        var rung = 0;
        rig.Manager.IncomingCall += (_, _) => rung++;
        // An incoming call over the limit is declined without raising IncomingCall. The existing
        // call is kept and a Rejected row is written.
        rig.Core.ReceiveCall("sip:300@pbx.local");
        Assert.Equal(0, rung);
        Assert.Single(rig.Manager.Calls);
        Assert.Equal(CallOutcome.Rejected, rig.History.GetRecent().Single().Outcome);
        // The engine's own Dial rejects a URI with no host part after the @.
        Assert.Throws<ArgumentException>(() => rig.Engine.Dial("sip:x@"));
    }
}

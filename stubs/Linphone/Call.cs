// Stand-in for the Linphone SDK (see README): a call whose state changes are reported through the
// core's listener at once. With no network, RemoteAnswer and RemoteEnd play the far side.
namespace Linphone;

public sealed class CallParams
{
    public Account? Account { get; set; }
    public bool VideoEnabled { get; set; }
    public MediaEncryption MediaEncryption { get; set; }
}

public sealed class Call
{
    private readonly Core _core;

    internal Call(Core core, CallDir dir, Address remote)
    {
        _core = core;
        Dir = dir;
        RemoteAddress = remote;
    }

    public CallDir Dir { get; }
    public Address RemoteAddress { get; }
    public CallState State { get; private set; } = CallState.Idle;
    public Reason Reason { get; private set; }
    public bool MicrophoneMuted { get; set; }

    private string Remote => RemoteAddress.AsStringUriOnly();

    public void AcceptWithParams(CallParams p)
    {
        if (State is not (CallState.IncomingReceived or CallState.PushIncomingReceived or CallState.IncomingEarlyMedia))
            throw new LinphoneException("Call is not ringing");
        _core.Log($"SIP/2.0 200 OK\r\nTo: <{Remote}>");
        Connect();
    }

    public void Decline(Reason reason)
    {
        EnsureLive();
        _core.Log($"SIP/2.0 603 Decline\r\nTo: <{Remote}>");
        End(reason, "Call declined");
    }

    public void Terminate()
    {
        EnsureLive();
        _core.Log($"BYE {Remote} SIP/2.0");
        End(Reason.None, "Call terminated");
    }

    public void Pause()
    {
        EnsureLive();
        _core.Log($"INVITE {Remote} SIP/2.0\r\na=sendonly");
        SetState(CallState.Pausing, "Pausing call");
        // Both states are reported within this one call; in the SDK, Paused follows only after the
        // far side answers the re-INVITE, on a later iterate.
        SetState(CallState.Paused, "Call paused");
    }

    public void Resume()
    {
        EnsureLive();
        _core.Log($"INVITE {Remote} SIP/2.0\r\na=sendrecv");
        SetState(CallState.Resuming, "Resuming call");
        SetState(CallState.StreamsRunning, "Streams running");
    }

    public void SendDtmf(sbyte dtmf)
    {
        EnsureLive();
        // Always logged as RFC 2833 whatever UseRfc2833ForDtmf and UseInfoForDtmf say, whereas the
        // SDK picks RTP events or SIP INFO from those settings.
        _core.Log($"DTMF {(char)dtmf} (RFC 2833) to {Remote}");
    }

    public void TransferTo(Address referTo)
    {
        EnsureLive();
        _core.Log($"REFER {Remote} SIP/2.0\r\nRefer-To: <{referTo.AsStringUriOnly()}>");
        End(Reason.Transferred, "Call transferred");
    }

    public void TransferToAnother(Call dest)
    {
        EnsureLive();
        dest.EnsureLive();
        _core.Log($"REFER {Remote} SIP/2.0\r\nRefer-To: <{dest.Remote}?Replaces=...>");
        End(Reason.Transferred, "Call transferred");
        dest.End(Reason.Transferred, "Call transferred");
    }

    /// <summary>The far side answers an outgoing call.</summary>
    public void RemoteAnswer()
    {
        EnsureLive();
        Connect();
    }

    /// <summary>The far side ends the call: a plain hang-up (Reason.None) or an error with its reason.</summary>
    public void RemoteEnd(Reason reason)
    {
        EnsureLive();
        if (reason == Reason.None) End(reason, "Call ended");
        else End(reason, reason.ToString(), CallState.Error);
    }

    /// <summary>One step of the far side of an outgoing call: provisional answers, then ringing.</summary>
    internal void Step()
    {
        if (State == CallState.OutgoingInit) SetState(CallState.OutgoingProgress, "Outgoing call in progress");
        else if (State == CallState.OutgoingProgress) SetState(CallState.OutgoingRinging, "Remote ringing");
    }

    internal void Start(CallState state, string message) => SetState(state, message);

    private void Connect()
    {
        SetState(CallState.Connected, "Connected");
        SetState(CallState.StreamsRunning, "Streams running");
    }

    private void End(Reason reason, string message, CallState state = CallState.End)
    {
        Reason = reason;
        SetState(state, message);
        SetState(CallState.Released, "Call released");
    }

    private void EnsureLive()
    {
        if (State is CallState.End or CallState.Error or CallState.Released)
            throw new LinphoneException("Call already terminated");
    }

    private void SetState(CallState state, string message)
    {
        State = state;
        if (state == CallState.Released) _core.Remove(this);
        _core.Listener.OnCallStateChanged?.Invoke(_core, this, state, message);
    }
}

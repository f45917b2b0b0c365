/*
 * Keeps the live SIP calls and turns user commands into ISipEngine calls, while phases, remote
 * identity and timestamps on each CallSession are updated only when the engine raises
 * CallStateChanged. Starting, answering or resuming a call first puts the other calls on hold, so
 * one call at a time holds the conversation. When the engine reports Ended or Failed, the session
 * leaves the list, an outcome is derived and written to the history repository, and CallsChanged
 * and CallEnded fire. Errors from automatic holds and history writes are reported through
 * OperationFailed instead of being thrown.
 */
using JalvoTia.Core.Abstractions;
using JalvoTia.Core.Models;

namespace JalvoTia.Core.Services;

/// <summary>
/// Representa uma linha/chamada SIP no app.
/// </summary>
public sealed class CallSession
{
    /// <summary>
    /// Internal, so sessions are created only by the manager; Number is derived from the remote URI
    /// here and again whenever the engine reports a new URI.
    /// </summary>
    internal CallSession(string callId, CallDirection direction, string remoteUri, string? displayName, DateTimeOffset createdAt)
    {
        CallId = callId;
        Direction = direction;
        RemoteUri = remoteUri;
        DisplayName = displayName;
        Number = SipAddressing.ExtractNumber(remoteUri);
        CreatedAt = createdAt;
    }

    public string CallId { get; }
    public CallDirection Direction { get; }
    public string RemoteUri { get; internal set; }
    public string Number { get; internal set; }
    public string? DisplayName { get; internal set; }
    public CallPhase Phase { get; internal set; }
    public DateTimeOffset CreatedAt { get; }
    public DateTimeOffset? ConnectedAt { get; internal set; }
    public DateTimeOffset? EndedAt { get; internal set; }
    public CallEndReason EndReason { get; internal set; }
    public bool IsMuted { get; internal set; }

    /// <summary>true quando o encerramento partiu do próprio usuário (desligar/rejeitar/cancelar).</summary>
    internal bool EndedLocally { get; set; }
    /// <summary>
    /// Set just before the engine is asked to decline; ClassifyOutcome uses it to tell Rejected
    /// from Missed for incoming calls.
    /// </summary>
    internal bool DeclinedLocally { get; set; }

    /// <summary>
    /// Active, on hold and held by the remote side all count as owning the audio line; ActiveCall
    /// returns a held call only when none is in conversation.
    /// </summary>
    public bool HasAudioFocus =>
        Phase is CallPhase.Active or CallPhase.OnHold or CallPhase.HeldByRemote;

    public bool IsLive => Phase is not (CallPhase.Ended or CallPhase.Failed);

    public string Title => string.IsNullOrWhiteSpace(DisplayName) ? Number : DisplayName!;

    /// <summary>
    /// Counts from the first connection, not from creation: connected at 10:00:00 and ended at
    /// 10:02:30 gives 150 seconds; a call that was never answered gives zero.
    /// </summary>
    public TimeSpan TalkTime(DateTimeOffset now)
    {
        if (ConnectedAt is not { } start) return TimeSpan.Zero;
        return (EndedAt ?? now) - start;
    }
}

/// <summary>
/// Gerencia as sessões de chamada: uma chamada ativa por vez; as demais são colocadas em espera
/// (hold) automaticamente.
/// </summary>
public sealed class CallSessionManager : IDisposable
{
    private readonly ISipEngine _engine;
    private readonly ICallHistoryRepository _history;
    private readonly IClock _clock;
    private readonly Func<SipAccountSettings> _settings;
    /// <summary>
    /// Holds only live sessions; a session is removed as soon as the engine reports Ended or
    /// Failed.
    /// </summary>
    private readonly List<CallSession> _calls = new();

    /// <summary>
    /// The engine subscription made here is undone by Dispose; without it ended calls would never
    /// leave the list or reach history.
    /// </summary>
    public CallSessionManager(ISipEngine engine, ICallHistoryRepository history, IClock clock, Func<SipAccountSettings> settings, int maxCalls = 8)
    {
        _engine = engine;
        _history = history;
        _clock = clock;
        _settings = settings;
        MaxCalls = maxCalls;
        _engine.CallStateChanged += OnEngineCallStateChanged;
    }

    public int MaxCalls { get; }
    /// <summary>
    /// Returns a copy, so callers can enumerate it while engine events add or remove calls.
    /// </summary>
    public IReadOnlyList<CallSession> Calls => _calls.ToArray();
    /// <summary>
    /// A call in conversation wins; otherwise the first held call is returned.
    /// </summary>
    public CallSession? ActiveCall => _calls.FirstOrDefault(c => c.Phase == CallPhase.Active) ?? _calls.FirstOrDefault(c => c.HasAudioFocus);
    public CallSession? Find(string callId) => _calls.FirstOrDefault(c => c.CallId == callId);

    public event EventHandler? CallsChanged;
    /// <summary>Disparado quando chega uma nova chamada. Ouça para abrir a tela/tocar.</summary>
    public event EventHandler<CallSession>? IncomingCall;
    /// <summary>Disparado quando uma chamada chega ao fim e foi gravada no histórico.</summary>
    public event EventHandler<CallSession>? CallEnded;
    /// <summary>Disparado quando alguma operação falha (colocar em espera automático, gravação no histórico...).</summary>
    public event EventHandler<string>? OperationFailed;

    /// <summary>
    /// Throws before touching the engine when the account is not configured, the input is not
    /// dialable, or MaxCalls live calls already exist.
    /// </summary>
    public CallSession Dial(string userInput)
    {
        var settings = _settings();
        if (!settings.IsConfigured) throw new InvalidOperationException("Configure o ramal SIP antes de discar.");
        if (!SipAddressing.IsDialable(userInput)) throw new ArgumentException("Número ou endereço inválido.", nameof(userInput));
        if (_calls.Count(c => c.IsLive) >= MaxCalls) throw new InvalidOperationException($"Limite de {MaxCalls} chamadas simultâneas atingido.");

        var uri = SipAddressing.BuildTargetUri(userInput, settings);
        HoldOthers(exceptCallId: null);
        var callId = _engine.Dial(uri);
        // The engine may already have reported the call through CallStateChanged before Dial
        // returned, so an existing session is reused instead of being added twice.
        var session = Find(callId);
        if (session is null)
        {
            session = new CallSession(callId, CallDirection.Outgoing, uri, "", _clock.Now);
            _calls.Add(session);
        }
        RaiseChanged();
        return session;
    }

    public void Answer(string callId)
    {
        var call = Require(callId);
        // Does nothing unless the call is ringing; the phase only becomes Active later, through
        // the engine event.
        if (call.Phase != CallPhase.Incoming) return;
        HoldOthers(exceptCallId: callId);
        _engine.Answer(callId);
    }

    public void Decline(string callId)
    {
        var call = Require(callId);
        // A call that is no longer ringing cannot be declined, so it is hung up instead.
        if (call.Phase != CallPhase.Incoming)
        {
            Hangup(callId);
            return;
        }
        call.DeclinedLocally = true;
        _engine.Decline(callId);
    }

    public void Hangup(string callId)
    {
        var call = Require(callId);
        // Marked before the engine call so the end event that follows is classified as ended
        // locally.
        call.EndedLocally = true;
        _engine.Hangup(callId);
    }

    public void HangupAll()
    {
        // Iterates a snapshot and wraps each hangup, so one failure does not stop the rest.
        foreach (var call in _calls.Where(c => c.IsLive).ToArray())
            Try(() => Hangup(call.CallId));
    }

    public void Hold(string callId)
    {
        var call = Require(callId);
        // Calls already on hold, ringing or still connecting are left alone.
        if (call.Phase is CallPhase.Active or CallPhase.HeldByRemote) _engine.Hold(callId);
    }

    public void Resume(string callId)
    {
        var call = Require(callId);
        if (call.Phase != CallPhase.OnHold) return;
        HoldOthers(exceptCallId: callId);
        _engine.Resume(callId);
    }

    /// <summary>Troca o foco de áudio: coloca as demais em espera e retoma a escolhida.</summary>
    public void SwitchTo(string callId)
    {
        var call = Require(callId);
        switch (call.Phase)
        {
            case CallPhase.Incoming:
                Answer(callId);
                break;
            case CallPhase.OnHold:
                Resume(callId);
                break;
            // An active or outgoing call only needs the others put on hold.
            default:
                HoldOthers(exceptCallId: callId);
                break;
        }
    }

    public void ToggleHold(string callId)
    {
        if (Require(callId).Phase == CallPhase.OnHold) Resume(callId);
        else Hold(callId);
    }

    public void ToggleMute(string callId)
    {
        var call = Require(callId);
        // Reads the engine's mute state rather than IsMuted, so the toggle follows the engine even
        // if the two differ.
        var muted = !_engine.IsMicrophoneMuted(callId);
        _engine.SetMicrophoneMuted(callId, muted);
        call.IsMuted = muted;
        RaiseChanged();
    }

    public void SendDtmf(string callId, char digit)
    {
        // The digit is checked before the call lookup; lowercase 'a' to 'd' pass and are sent
        // uppercase.
        if ("0123456789*#ABCD".IndexOf(char.ToUpperInvariant(digit)) < 0)
            throw new ArgumentException("Dígito DTMF inválido.", nameof(digit));
        var call = Require(callId);
        if (call.Phase is CallPhase.Active or CallPhase.OnHold)
            _engine.SendDtmf(callId, char.ToUpperInvariant(digit));
    }

    public void TransferBlind(string callId, string userInput)
    {
        var call = Require(callId);
        var uri = SipAddressing.BuildTargetUri(userInput, _settings());
        call.EndedLocally = true;
        _engine.TransferBlind(callId, uri);
    }

    public void TransferAttended(string callId, string targetCallId)
    {
        var call = Require(callId);
        Require(targetCallId);
        // Both calls must exist first, so an unknown id fails with the lookup error rather than
        // this one.
        if (callId == targetCallId) throw new ArgumentException("Escolha outra chamada como destino da transferência.");
        call.EndedLocally = true;
        _engine.TransferAttended(callId, targetCallId);
    }

    private void HoldOthers(string? exceptCallId)
    {
        // Matches every call holding the audio line except the named one, including calls already
        // on hold; a null exceptCallId matches all of them.
        var others = _calls.Where(c => c.CallId != exceptCallId && c.Phase is CallPhase.Active or CallPhase.OnHold or CallPhase.HeldByRemote).ToArray();
        foreach (var other in others)
        {
            if (other.CallId == exceptCallId) continue;
            Try(() => _engine.Hold(other.CallId));
        }
    }

    private void OnEngineCallStateChanged(object? sender, CallStateEvent e)
    {
        var call = Find(e.CallId);
        if (call is null)
        {
            // An end event for an unknown call is ignored, so a call can never be created already
            // finished.
            if (e.Phase is CallPhase.Ended or CallPhase.Failed) return;
            call = new CallSession(e.CallId, e.Direction, e.RemoteUri, e.RemoteDisplayName, _clock.Now);
            _calls.Add(call);
        }
        else
        {
            // Only non-blank values overwrite, so an event without remote details keeps what is
            // known.
            if (!string.IsNullOrWhiteSpace(e.RemoteUri))
            {
                call.RemoteUri = e.RemoteUri;
                call.Number = SipAddressing.ExtractNumber(e.RemoteUri);
            }
            if (!string.IsNullOrWhiteSpace(e.RemoteDisplayName)) call.DisplayName = e.RemoteDisplayName;
        }

        var previousPhase = call.Phase;
        call.Phase = e.Phase;
        // Set only on the first Active phase, so resuming after a hold does not restart the talk
        // time.
        if (e.Phase == CallPhase.Active && call.ConnectedAt is null) call.ConnectedAt = _clock.Now;

        if (e.Phase is CallPhase.Ended or CallPhase.Failed)
        {
            call.EndedAt = _clock.Now;
            call.EndReason = e.EndReason;
            // Removed before history and events, so CallsChanged and CallEnded handlers no longer
            // see the call in Calls.
            _calls.Remove(call);
            RecordHistory(call);
            RaiseChanged();
            CallEnded?.Invoke(this, call);
            return;
        }

        RaiseChanged();

        // Comparing with the previous phase fires IncomingCall once per ringing call, not on every
        // repeated Incoming event.
        if (e.Phase == CallPhase.Incoming && previousPhase != CallPhase.Incoming)
        {
            // The new call is already in the list, so > is used: with MaxCalls 8 and eight live
            // calls, the ninth makes nine and is declined.
            if (_calls.Count(c => c.IsLive) > MaxCalls)
            {
                Try(() => { call.DeclinedLocally = true; _engine.Decline(call.CallId); });
                return;
            }
            IncomingCall?.Invoke(this, call);
        }
    }

    internal static CallOutcome ClassifyOutcome(CallSession c)
    {
        // Any connection counts as Answered. An unanswered incoming call is Rejected if declined
        // here and Missed otherwise; an unanswered outgoing call is Cancelled if ended here or by
        // a Cancelled reason, and Failed otherwise.
        if (c.ConnectedAt is not null) return CallOutcome.Answered;
        if (c.Direction == CallDirection.Incoming)
            return c.DeclinedLocally ? CallOutcome.Rejected : CallOutcome.Missed;
        return c.EndedLocally || c.EndReason == CallEndReason.Cancelled ? CallOutcome.Cancelled : CallOutcome.Failed;
    }

    private void RecordHistory(CallSession c)
    {
        try
        {
            _history.Add(new CallHistoryEntry
            {
                Number = c.Number,
                RemoteUri = c.RemoteUri,
                DisplayName = c.DisplayName,
                Direction = c.Direction,
                Outcome = ClassifyOutcome(c),
                StartedAt = c.CreatedAt,
                Duration = c.TalkTime(_clock.Now)
            });
        }
        catch (Exception ex)
        {
            // The call has already left the list, so a failed write only reports the error and the
            // entry is not retried.
            OperationFailed?.Invoke(this, "Não foi possível gravar o histórico: " + ex.Message);
        }
    }

    private CallSession Require(string callId) =>
        Find(callId) ?? throw new InvalidOperationException("Chamada não encontrada ou já encerrada.");

    /// <summary>
    /// Exceptions are reported through OperationFailed rather than being thrown to the caller.
    /// </summary>
    private void Try(Action action)
    {
        try { action(); }
        catch (Exception ex) { OperationFailed?.Invoke(this, ex.Message); }
    }

    private void RaiseChanged() => CallsChanged?.Invoke(this, EventArgs.Empty);

    public void Dispose() => _engine.CallStateChanged -= OnEngineCallStateChanged;
}

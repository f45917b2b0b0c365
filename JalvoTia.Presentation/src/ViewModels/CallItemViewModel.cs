/*
 * Represents one row of the call list: it keeps a call id, exposes commands that route through the
 * owning CallsViewModel's Run with that id, and copies a CallSession's state into bindable
 * properties whenever Update is called. The row does not observe the session itself, so its state
 * and duration only change when the owner calls Update again with the session and the current
 * time.
 */
using JalvoTia.Core.Models;
using JalvoTia.Core.Services;
using JalvoTia.Presentation.Mvvm;

namespace JalvoTia.Presentation.ViewModels;

/// <summary>Uma linha da lista de chamadas; as ações operam pelo id da chamada.</summary>
public sealed class CallItemViewModel : ObservableObject
{
    private readonly CallsViewModel _owner;
    internal CallItemViewModel(CallsViewModel owner, string callId)
    {
        _owner = owner; CallId = callId;
        // Each lambda captures this row's CallId, so the command acts on this call regardless of
        // which row is selected or active.
        AnswerCommand = new RelayCommand(() => owner.Run(m => m.Answer(CallId)));
        DeclineCommand = new RelayCommand(() => owner.Run(m => m.Decline(CallId)));
        HangupCommand = new RelayCommand(() => owner.Run(m => m.Hangup(CallId)));
        HoldCommand = new RelayCommand(() => owner.Run(m => m.ToggleHold(CallId)));
        MuteCommand = new RelayCommand(() => owner.Run(m => m.ToggleMute(CallId)));
        SwitchToCommand = new RelayCommand(() => owner.Run(m => m.SwitchTo(CallId)));
    }
    public string CallId { get; }

    private string _title = "";
    /// <summary>
    /// All state setters are private; <see cref="Update"/> fills them from the call session.
    /// </summary>
    public string Title { get => _title; private set => Set(ref _title, value); }

    private string _number = "";
    public string Number { get => _number; private set => Set(ref _number, value); }

    private string _stateText = "";
    public string StateText { get => _stateText; private set => Set(ref _stateText, value); }

    private string _durationText = "";
    public string DurationText { get => _durationText; private set => Set(ref _durationText, value); }

    private bool _isActive;
    public bool IsActive { get => _isActive; private set => Set(ref _isActive, value); }

    private bool _isIncoming;
    public bool IsIncoming { get => _isIncoming; private set => Set(ref _isIncoming, value); }

    private bool _isOnHold;
    public bool IsOnHold { get => _isOnHold; private set => Set(ref _isOnHold, value); }

    private bool _isMuted;
    public bool IsMuted { get => _isMuted; private set => Set(ref _isMuted, value); }

    private bool _canHold;
    public bool CanHold { get => _canHold; private set => Set(ref _canHold, value); }

    private bool _isConnected;
    public bool IsConnected { get => _isConnected; private set => Set(ref _isConnected, value); }

    private bool _isOutgoingPending;
    public bool IsOutgoingPending { get => _isOutgoingPending; private set => Set(ref _isOutgoingPending, value); }

    public RelayCommand AnswerCommand { get; }
    public RelayCommand DeclineCommand { get; }
    public RelayCommand HangupCommand { get; }
    public RelayCommand HoldCommand { get; }
    public RelayCommand MuteCommand { get; }
    public RelayCommand SwitchToCommand { get; }

    /// <summary>Copia o estado da sessão para a linha; a duração conta só depois de conectada.</summary>
    public void Update(CallSession call, DateTimeOffset now)
    {
        Title = call.Title;
        Number = call.Number;
        StateText = Formatting.Phase(call.Phase, call.Direction);
        // The duration stays blank until ConnectedAt is set; after that it is TalkTime at the
        // given time, formatted.
        DurationText = call.ConnectedAt is null ? "" : Formatting.Duration(call.TalkTime(now));
        IsActive = call.Phase == CallPhase.Active;
        IsIncoming = call.Phase == CallPhase.Incoming;
        IsOnHold = call.Phase == CallPhase.OnHold;
        IsMuted = call.IsMuted;
        // Hold availability follows the session's audio focus, not its phase.
        CanHold = call.HasAudioFocus;
        IsConnected = call.ConnectedAt is not null;
        // The "is ... or ..." pattern applies only to Phase, so this means outgoing and either
        // dialing or ringing. An incoming ringing call gives false, and an outgoing dialing call
        // gives true.
        IsOutgoingPending = call.Direction == CallDirection.Outgoing && call.Phase is CallPhase.Dialing or CallPhase.Ringing;
    }
}

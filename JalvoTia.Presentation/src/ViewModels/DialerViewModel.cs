/*
 * Keeps the number being typed and turns keypad presses into either digits appended to Input or
 * DTMF tones during an active call, then dials through CallSessionManager. Input's setter
 * refreshes DestinationHint and the CanExecute of CallCommand and BackspaceCommand. The manager's
 * CallsChanged event refreshes the in-call and pending-call properties and CancelCommand. The
 * quick-dial shortcuts are built from call history in the constructor and again on each
 * ReloadQuickDial call.
 */
using System.Collections.ObjectModel;
using JalvoTia.Core.Abstractions;
using JalvoTia.Core.Models;
using JalvoTia.Core.Services;
using JalvoTia.Presentation.Mvvm;

namespace JalvoTia.Presentation.ViewModels;

public sealed record QuickDialItem(string Number, string Label);

/// <summary>Discador: campo de número, teclado, atalhos com os destinos mais usados e botão de chamada.</summary>
public sealed class DialerViewModel : ObservableObject
{
    private readonly CallSessionManager _manager;
    private readonly ICallHistoryRepository _history;
    private readonly IUiServices _ui;
    /// <summary>
    /// Invoked on each DestinationHint read, so the hint reflects the account settings at that
    /// moment, not a snapshot taken at construction.
    /// </summary>
    private readonly Func<SipAccountSettings> _settings;
    private string _input = "";

    public ObservableCollection<QuickDialItem> QuickDial { get; } = [];

    public DialerViewModel(CallSessionManager manager, ICallHistoryRepository history, IUiServices ui,
        Func<SipAccountSettings> settings)
    {
        _manager = manager;
        _history = history;
        _ui = ui;
        _settings = settings;

        // A null parameter becomes an empty string, which PressKey ignores.
        KeyCommand = new RelayCommand(p => PressKey(p?.ToString() ?? ""));
        // Input[..^1] drops the last character. The inner length check also covers calls made
        // without consulting CanExecute.
        BackspaceCommand = new RelayCommand(
            () => { if (Input.Length > 0) Input = Input[..^1]; },
            () => Input.Length > 0);
        ClearCommand = new RelayCommand(() => Input = "");
        CallCommand = new RelayCommand(Call, () => SipAddressing.IsDialable(Input));
        // The shortcut's number goes into Input before Call runs. On success Call clears it; on
        // failure the number stays in the field.
        QuickDialCommand = new RelayCommand(p =>
        {
            if (p is QuickDialItem q) { Input = q.Number; Call(); }
        });
        CancelCommand = new RelayCommand(CancelPending, () => PendingCall is not null);

        _manager.CallsChanged += (_, _) =>
        {
            Raise(nameof(InCall));
            Raise(nameof(HasPendingCall));
            Raise(nameof(PendingText));
            CancelCommand.NotifyCanExecuteChanged();
        };

        ReloadQuickDial();
    }

    public string Input
    {
        get => _input;
        set
        {
            // Null is stored as an empty string. An unchanged value returns early, so no dependent
            // notifications fire.
            if (!Set(ref _input, value ?? "")) return;
            Raise(nameof(DestinationHint));
            CallCommand.NotifyCanExecuteChanged();
            BackspaceCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>O que vai ser discado (URI resolvida pela conta e o nome, se for um atalho).</summary>
    public string DestinationHint
    {
        get
        {
            // The checks run in order: blank input, then an unconfigured account, then input that
            // is not dialable, then the resolved URI.
            var settings = _settings();
            if (string.IsNullOrWhiteSpace(Input)) return "";
            if (!settings.IsConfigured) return "Configure o ramal para discar";
            if (!SipAddressing.IsDialable(Input)) return "Número ou endereço inválido";
            var uri = SipAddressing.BuildTargetUri(Input, settings);
            // A shortcut matches on the cleaned form of Input. The label is prefixed only when it
            // differs from the number; a label "Ana" gives "Ana · " followed by the URI.
            var known = QuickDial.FirstOrDefault(q => q.Number == SipAddressing.CleanDialString(Input));
            return known is null || known.Label == known.Number ? uri : $"{known.Label} · {uri}";
        }
    }

    public bool InCall => _manager.ActiveCall is not null;

    /// <summary>A chamada em curso sem completar o percurso: discada e ainda tocando no destino.</summary>
    private CallSession? PendingCall =>
        _manager.Calls.LastOrDefault(c => c.Direction == CallDirection.Outgoing &&
            (c.Phase == CallPhase.Dialing || c.Phase == CallPhase.Ringing));

    public bool HasPendingCall => PendingCall is not null;

    /// <summary>
    /// Ringing gives "Tocando em " plus the title, and Dialing gives "Chamando " plus the title.
    /// </summary>
    public string PendingText => PendingCall is { } c
        ? (c.Phase == CallPhase.Ringing ? "Tocando em " : "Chamando ") + c.Title + "…"
        : "";

    public RelayCommand KeyCommand { get; }
    public RelayCommand BackspaceCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand CallCommand { get; }
    public RelayCommand QuickDialCommand { get; }
    public RelayCommand CancelCommand { get; }

    public void PressKey(string key)
    {
        // Only single characters from the keypad set are accepted. Empty strings, longer strings
        // and any other character are ignored.
        if (key.Length != 1 || !"0123456789*#+".Contains(key[0])) return;
        var active = _manager.ActiveCall;
        // Dentro de uma chamada, os toques vão como DTMF (o '+' do zero não tem representação DTMF)
        if (active is not null && active.Phase == CallPhase.Active && key[0] != '+')
        {
            // When SendDtmf fails, its raw message is shown and the key is still not added to
            // Input.
            try { _manager.SendDtmf(active.CallId, key[0]); }
            catch (Exception ex) { _ui.ShowError(ex.Message); }
            return;
        }
        // Outside the Active phase, for example on hold or while dialing, keys go to Input even
        // though a call exists.
        Input += key;
    }

    private void Call()
    {
        try
        {
            _manager.Dial(Input);
            // This is reached only if Dial returns, so a rejected number stays in the field for
            // correction.
            Input = "";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { _ui.ShowError(ex.Message); }
        catch (Exception ex) { _ui.ShowError($"Não foi possível discar: {ex.Message}"); }
    }

    /// <summary>Encerra a chamada em andamento sem completar.</summary>
    private void CancelPending()
    {
        // PendingCall is re-read here. If the call left Dialing or Ringing after the button was
        // enabled, nothing happens.
        if (PendingCall is not { } call) return;
        try { _manager.Hangup(call.CallId); }
        catch (Exception ex) { _ui.ShowError($"Não foi possível cancelar: {ex.Message}"); }
    }

    /// <summary>Recarrega os atalhos a partir dos destinos mais usados no histórico.</summary>
    public void ReloadQuickDial()
    {
        QuickDial.Clear();
        // Takes up to 300 recent entries, drops blank numbers and groups by the exact number
        // string. Groups are ranked by count, then by latest start, and the first 6 are kept. Two
        // numbers used three times each are ordered by whichever was called more recently.
        var grupos = _history.GetRecent(300)
            .Where(h => !string.IsNullOrWhiteSpace(h.Number))
            .GroupBy(h => h.Number)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Max(h => h.StartedAt))
            .Take(6);
        foreach (var g in grupos)
        {
            // The label is the first non-blank display name in the group. Without one it is the
            // number itself, which DestinationHint treats as having no label.
            var nome = g.Select(h => h.DisplayName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
            QuickDial.Add(new QuickDialItem(g.Key, nome ?? g.Key));
        }
    }
}

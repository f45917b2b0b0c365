/*
 * Mirrors the call sessions held by a CallSessionManager as a list of per-call item view models,
 * and offers blind transfer, attended transfer and hang-up-all commands over them. Manager events
 * drive it. CallsChanged runs Refresh, which reconciles Items with the manager's Calls by CallId.
 * Failures, incoming calls and call endings are handed to the UI services. Tick only re-updates
 * the existing items with the current clock time. Every command action goes through Run, which
 * turns exceptions into error messages.
 */
using System.Collections.ObjectModel;
using JalvoTia.Core.Abstractions;
using JalvoTia.Core.Models;
using JalvoTia.Core.Services;
using JalvoTia.Presentation.Mvvm;

namespace JalvoTia.Presentation.ViewModels;

/// <summary>Chamadas ativas e seus controles (desligar, transferência).</summary>
public sealed class CallsViewModel : ObservableObject
{
    private readonly CallSessionManager _manager;
    private readonly IClock _clock;
    private readonly IUiServices _ui;
    private CallItemViewModel? _selected;
    private string _transferTarget = "";
    private string _lastEndedMessage = "";

    public ObservableCollection<CallItemViewModel> Items { get; } = [];

    public CallsViewModel(CallSessionManager manager, IClock clock, IUiServices ui)
    {
        _manager = manager;
        _clock = clock;
        _ui = ui;
        _manager.CallsChanged += (_, _) => Refresh();
        _manager.OperationFailed += (_, msg) => _ui.ShowError(msg);
        _manager.IncomingCall += (_, c) => _ui.NotifyIncomingCall(c.CallId, c.Title, c.Number);
        // The incoming-call notification is dismissed on every ending. An end reason that
        // Formatting maps to empty text clears LastEndedMessage instead of keeping the previous
        // one; Busy for a call titled "Ana" gives "Ana: Ocupado".
        _manager.CallEnded += (_, c) =>
        {
            _ui.DismissIncomingCall(c.CallId);
            var reason = Formatting.EndReason(c.EndReason);
            LastEndedMessage = reason.Length == 0 ? "" : $"{c.Title}: {reason}";
        };

        // Enabled only with a selection and a non-blank target; both property setters re-raise
        // CanExecute. If the selection is gone by execution time, RequireSelected throws inside
        // Run and its message is shown.
        TransferBlindCommand = new RelayCommand(
            () => Run(m => m.TransferBlind(RequireSelected().CallId, TransferTarget)),
            () => Selected is not null && !string.IsNullOrWhiteSpace(TransferTarget));
        // The parameter is the call to join the selected call to; anything that is not a
        // CallItemViewModel does nothing. There is no CanExecute, so a missing selection surfaces
        // only as the RequireSelected error.
        TransferAttendedCommand = new RelayCommand(p =>
        {
            if (p is CallItemViewModel target)
                Run(m => m.TransferAttended(RequireSelected().CallId, target.CallId));
        });
        // Items.Count is re-evaluated only when Refresh calls NotifyCanExecuteChanged.
        HangupAllCommand = new RelayCommand(() => Run(m => m.HangupAll()), () => Items.Count > 0);
    }

    public CallItemViewModel? Selected
    {
        get => _selected;
        set { if (Set(ref _selected, value)) TransferBlindCommand.NotifyCanExecuteChanged(); }
    }

    public string TransferTarget
    {
        get => _transferTarget;
        set { if (Set(ref _transferTarget, value)) TransferBlindCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>Mensagem da última chamada encerrada (ex.: "Ana: Ocupado").</summary>
    public string LastEndedMessage
    {
        get => _lastEndedMessage;
        private set => Set(ref _lastEndedMessage, value);
    }

    /// <summary>
    /// These computed properties raise no change notifications themselves; Refresh raises all four
    /// after each reconciliation.
    /// </summary>
    public bool HasCalls => Items.Count > 0;
    public int Count => Items.Count;
    /// <summary>Chamada ativa.</summary>
    public CallItemViewModel? Active => Items.FirstOrDefault(i => i.IsActive);
    /// <summary>Chamada em foco: a ativa, ou a saída pendente.</summary>
    public CallItemViewModel? Current => Active ?? Items.LastOrDefault(i => i.IsOutgoingPending);

    public RelayCommand TransferBlindCommand { get; }
    public RelayCommand TransferAttendedCommand { get; }
    public RelayCommand HangupAllCommand { get; }

    public void Refresh()
    {
        var now = _clock.Now;
        var calls = _manager.Calls;
        // The loop runs backwards so RemoveAt does not shift indexes not yet visited.
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            if (calls.All(c => c.CallId != Items[i].CallId))
            {
                // The selection is cleared before removal so Selected never refers to a row that
                // has left Items.
                if (ReferenceEquals(Selected, Items[i])) Selected = null;
                Items.RemoveAt(i);
            }
        }

        foreach (var call in calls)
        {
            // Existing rows are reused so bindings and selection keep the same object. New calls
            // are appended, so the row order follows when each call first appeared.
            var item = Items.FirstOrDefault(i => i.CallId == call.CallId);
            if (item is null)
            {
                item = new CallItemViewModel(this, call.CallId);
                Items.Add(item);
            }
            item.Update(call, now);
        }

        // This only fills an empty selection, preferring the active call and otherwise the first
        // row. When the selected call ends and one on hold remains, the held call becomes
        // selected.
        Selected ??= Items.FirstOrDefault(i => i.IsActive) ?? Items.FirstOrDefault();
        Raise(nameof(HasCalls)); Raise(nameof(Count)); Raise(nameof(Active)); Raise(nameof(Current));
        HangupAllCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// No rows are added or removed here, and no list-level properties are raised; a call missing
    /// from Items is skipped until the next Refresh.
    /// </summary>
    public void Tick()
    {
        var now = _clock.Now;
        foreach (var call in _manager.Calls)
            Items.FirstOrDefault(i => i.CallId == call.CallId)?.Update(call, now);
    }

    /// <summary>
    /// InvalidOperationException and ArgumentException messages are shown as they are; any other
    /// exception is shown with a "Falha na operação:" prefix.
    /// </summary>
    internal void Run(Action<CallSessionManager> action)
    {
        try { action(_manager); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { _ui.ShowError(ex.Message); }
        catch (Exception ex) { _ui.ShowError($"Falha na operação: {ex.Message}"); }
    }

    private CallItemViewModel RequireSelected() =>
        Selected ?? throw new InvalidOperationException("Selecione uma chamada.");
}

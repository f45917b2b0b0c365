/*
 * Shows the most recent call history entries, filtered by text, as row view models that derive all
 * display text from the stored entry. The list is rebuilt from the repository on construction, on
 * each filter change and whenever the manager reports an ended call. Clearing asks for
 * confirmation first. Calling back dials the entry's number, or its remote URI when the number is
 * blank.
 */
using System.Collections.ObjectModel;
using JalvoTia.Core.Abstractions;
using JalvoTia.Core.Models;
using JalvoTia.Core.Services;
using JalvoTia.Presentation.Mvvm;

namespace JalvoTia.Presentation.ViewModels;

/// <summary>Linha do histórico mostrada na tela de chamadas.</summary>
public sealed class HistoryItemViewModel
{
    public HistoryItemViewModel(CallHistoryEntry entry) => Entry = entry;

    public CallHistoryEntry Entry { get; }

    /// <summary>
    /// When the display name is blank, the number is used.
    /// </summary>
    public string Title => !string.IsNullOrWhiteSpace(Entry.DisplayName) ? Entry.DisplayName : Entry.Number;
    public string Number => Entry.Number;

    /// <summary>"Realizada", "Perdida", "Recusada"…</summary>
    public string Kind => Formatting.Outcome(Entry.Outcome, Entry.Direction);

    public bool IsMissed => Entry.Outcome == CallOutcome.Missed;
    public bool IsIncoming => Entry.Direction == CallDirection.Incoming;
    public string DirectionText => IsIncoming ? "Entrada" : "Saída";
    /// <summary>
    /// The start time is converted to local time before formatting, as dd/MM/yyyy for the date and
    /// HH:mm for the time.
    /// </summary>
    public string DateText => Entry.StartedAt.LocalDateTime.ToString("dd/MM/yyyy");
    public string TimeText => Entry.StartedAt.LocalDateTime.ToString("HH:mm");
    /// <summary>
    /// A zero or negative duration is shown as a dash instead of "00:00".
    /// </summary>
    public string DurationText => Entry.Duration > TimeSpan.Zero ? Formatting.Duration(Entry.Duration) : "—";
}

/// <summary>Histórico de chamadas com filtro, retorno de uma ligação e limpeza.</summary>
public sealed class HistoryViewModel : ObservableObject
{
    private readonly ICallHistoryRepository _repo;
    private readonly CallSessionManager _manager;
    private readonly IUiServices _ui;
    private string _filter = "";

    public ObservableCollection<HistoryItemViewModel> Items { get; } = [];

    public HistoryViewModel(ICallHistoryRepository repo, CallSessionManager manager, IUiServices ui)
    {
        _repo = repo;
        _manager = manager;
        _ui = ui;

        ClearCommand = new RelayCommand(Clear, () => Items.Count > 0);
        CallBackCommand = new RelayCommand(p =>
        {
            if (p is not HistoryItemViewModel item) return;
            // Dial errors of any type are shown with their raw message.
            try { _manager.Dial(string.IsNullOrWhiteSpace(item.Entry.Number) ? item.Entry.RemoteUri : item.Entry.Number); }
            catch (Exception ex) { _ui.ShowError(ex.Message); }
        });

        // The list is rebuilt after each ended call so it picks up entries written to the
        // repository.
        _manager.CallEnded += (_, _) => Reload();
        Reload();
    }

    public string Filter
    {
        get => _filter;
        // Every real change, such as each keystroke, triggers a full reload from the repository.
        set { if (Set(ref _filter, value ?? "")) Reload(); }
    }

    /// <summary>Chamadas perdidas no resultado filtrado.</summary>
    public int MissedCount => Items.Count(i => i.IsMissed);

    public RelayCommand ClearCommand { get; }
    public RelayCommand CallBackCommand { get; }

    public void Reload()
    {
        Items.Clear();
        // The filter is trimmed and matched as a case-insensitive ordinal substring of the number
        // or the display name. An empty filter keeps all 500 entries, and " ana " matches a
        // display name "Ana".
        var filtro = Filter.Trim();
        foreach (var entry in _repo.GetRecent(500))
        {
            if (filtro.Length == 0 ||
                entry.Number.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                entry.DisplayName.Contains(filtro, StringComparison.OrdinalIgnoreCase))
                Items.Add(new HistoryItemViewModel(entry));
        }
        Raise(nameof(MissedCount));
        // CanExecute follows the filtered count, so clearing stays disabled while the filter
        // matches nothing, even when history exists.
        ClearCommand.NotifyCanExecuteChanged();
    }

    private void Clear()
    {
        if (!_ui.Confirm("Apagar todo o histórico de chamadas deste computador?")) return;
        // Runs only after confirmation. It empties the whole repository, not just the filtered
        // rows.
        _repo.Clear();
        Reload();
    }
}

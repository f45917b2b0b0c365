using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalvoTia.Presentation.Mvvm;

/// <summary>Base observable with a guarded property setter and per-field change notification.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Sets <paramref name="field"/> when it differs and raises PropertyChanged. Additional
    /// dependent properties are raised by the caller after assignment.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // Uses the default comparer, so reference types without value equality notify on every new
        // instance even when the contents match.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        // The name comes from CallerMemberName, so calling this from a property setter raises that
        // property's name.
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string name = null)
    {
        // A new args object is built on each raise, and nothing is raised when there are no
        // subscribers.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// UI-thread services the presentation layer needs (message boxes, incoming-call
/// notifications).
/// </summary>
public interface IUiServices
{
    void ShowError(string message);
    bool Confirm(string message);

    void NotifyIncomingCall(string callId, string title, string number);
    void DismissIncomingCall(string callId);
}

/// <summary>Auto-start at login.</summary>
public interface IStartupManager
{
    bool IsEnabled { get; }
    void SetEnabled(bool enabled);
}

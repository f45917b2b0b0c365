/*
 * Popup for a single ringing call, bound directly to its call view model. It places itself at the
 * bottom-right of the work area, closes itself once the call stops being incoming, and
 * unsubscribes when closed.
 */
using System.ComponentModel;
using System.Windows;
using JalvoTia.Presentation.ViewModels;

namespace JalvoTia.App;

public partial class IncomingCallWindow : Window
{
    private readonly CallItemViewModel _call;
    private readonly Action _onOpenApp;

    public IncomingCallWindow(CallItemViewModel call, Action onOpenApp)
    {
        InitializeComponent();
        _call = call;
        _onOpenApp = onOpenApp;
        DataContext = call;
        call.PropertyChanged += OnCallChanged;
        // Positioning happens in Loaded because ActualWidth and ActualHeight are only known after
        // layout; the window sits 12 px from the work-area corner.
        Loaded += (_, _) =>
        {
            // Canto inferior direito da área de trabalho.
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 12;
            Top = area.Bottom - ActualHeight - 12;
            System.Media.SystemSounds.Asterisk.Play();
        };
    }

    private void OnCallChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the change of IsIncoming to false closes the popup; other property changes are
        // ignored.
        if (e.PropertyName == nameof(CallItemViewModel.IsIncoming) && !_call.IsIncoming)
            Close(); // resolvida em outro lugar (recusada/aceita/encerrada)
    }

    private void Open_Click(object sender, RoutedEventArgs e) => _onOpenApp();

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing stops the call view model from keeping a reference to the closed window.
        _call.PropertyChanged -= OnCallChanged;
        base.OnClosed(e);
    }
}

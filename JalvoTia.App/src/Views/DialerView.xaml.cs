/*
 * Keyboard handling for the dialer. The number box gets focus on load, Escape cancels or clears,
 * and Enter places the call.
 */
using System.Windows.Controls;
using System.Windows.Input;
using JalvoTia.Presentation.ViewModels;

namespace JalvoTia.App.Views;

public partial class DialerView : UserControl
{
    public DialerView()
    {
        InitializeComponent();
        Loaded += (_, _) => Keyboard.Focus(NumberBox); // pronto para digitar um ramal
    }

    private void Dialer_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not DialerViewModel vm)
            return;
        // Escape prefers Cancel when it is allowed and otherwise clears. It is marked handled
        // either way so it stops here.
        if (vm.CancelCommand.CanExecute(null)) vm.CancelCommand.Execute(null);
        else vm.ClearCommand.Execute(null);
        e.Handled = true;
    }

    private void NumberBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not DialerViewModel vm)
            return;
        if (vm.CallCommand.CanExecute(null)) vm.CallCommand.Execute(null);
        // Enter is marked handled even when calling is not allowed, so it does not reach other
        // handlers.
        e.Handled = true;
    }
}

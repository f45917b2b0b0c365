/*
 * Code-behind of the account form. PasswordBox.Password cannot be bound, so every change is copied
 * into the view model by hand, and the box is cleared after a save that left no errors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JalvoTia.Presentation.ViewModels;

namespace JalvoTia.App.Views;

public partial class AccountView : UserControl
{
    public AccountView() => InitializeComponent();

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is AccountViewModel vm)
            vm.Password = PasswordInput.Password;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Depois da validação do ViewModel, limpa a senha da caixa se salvou sem erros (UX).
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Deferred at Background priority so the check runs after the current input work, once
            // the view model has validated. Null Errors does not count as success, because
            // null?.Count == 0 is false.
            if (DataContext is AccountViewModel vm && vm.Errors?.Count == 0)
                PasswordInput.Clear();
        }), DispatcherPriority.Background);
    }
}

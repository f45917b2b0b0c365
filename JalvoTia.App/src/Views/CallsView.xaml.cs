/*
 * Code-behind for the calls view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace JalvoTia.App.Views;

public partial class CallsView : UserControl
{
    public CallsView() => InitializeComponent();
}

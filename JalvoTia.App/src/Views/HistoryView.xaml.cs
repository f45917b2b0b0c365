/*
 * Code-behind for the history view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace JalvoTia.App.Views;

public partial class HistoryView : UserControl
{
    public HistoryView() => InitializeComponent();
}

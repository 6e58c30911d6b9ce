/*
 * Code-behind for the bill list view; the constructor loads its Avalonia markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ElraTro.Desktop.App.Views.Masters;

public partial class BillListView : UserControl
{
    public BillListView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for the bill list dialog; the constructor loads its Avalonia markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ElraTro.Desktop.App.Views.Dialogs;

public partial class BillListDialog : UserControl
{
    public BillListDialog()
    {
        InitializeComponent();
    }

}

/*
 * Code-behind for the profit and loss view; the constructor loads its markup.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views.MonthlyLists;

public partial class ProfitLossView : UserControl
{
    public ProfitLossView()
    {
        InitializeComponent();
    }
}

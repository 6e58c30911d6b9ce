/*
 * Code-behind for the cashier performance view; the constructor only loads its Avalonia markup.
 */
using Avalonia.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views.MonthlyLists;

public partial class CashierPerformanceView : UserControl
{
    public CashierPerformanceView()
    {
        InitializeComponent();
    }
    
}

/*
 * Code-behind for the cashier shifts view; it only loads the view's markup.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class CashierShiftsView : UserControl
{
    public CashierShiftsView()
    {
        InitializeComponent();
    }
}

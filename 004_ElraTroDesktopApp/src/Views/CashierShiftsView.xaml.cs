using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;

namespace ElraTro.Desktop.App.Views;

public partial class CashierShiftsView : UserControl
{
    /// <summary>
    /// Code-behind for the cashier shifts screen; layout comes from markup.
    /// </summary>
    public CashierShiftsView()
    {
        // Loads the markup layout; named controls are unset before this.
        InitializeComponent();
    }
}

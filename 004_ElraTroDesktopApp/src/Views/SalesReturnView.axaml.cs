using Avalonia.Controls;
using Avalonia.Input;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Sales Return - the return is raised from a posted sales bill.
///
/// The form itself holds no logic: every part (the bill finder, the items
/// checklist, the settle-by pick-list, the save button) is bound to the
/// SalesReturnViewModel.
///
/// Pressing Enter in the bill number box opens the bill, exactly like the
/// Open bill button.
/// </summary>
public partial class SalesReturnView : UserControl
{
    public SalesReturnView()
    {
        // Must run before FindControl, since named controls exist only after the markup loads.
        InitializeComponent();

        // If the box is renamed in the markup, FindControl returns null and Enter silently stops
        // opening the bill.
        if (this.FindControl<TextBox>("BillNumberBox") is { } bill)
        {
            bill.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && DataContext is ElraTro.Desktop.App.ViewModels.SalesReturnViewModel vm)
                {
                    // Marking Enter handled stops it bubbling to parent handlers, so one keypress
                    // opens the bill only once.
                    e.Handled = true;
                    vm.OpenBillByNumberCommand.Execute(null);
                }
            };
        }
    }
}

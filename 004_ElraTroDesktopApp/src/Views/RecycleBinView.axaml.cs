using Avalonia.Controls;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Recycle Bin screen: three tabs (deleted vouchers, deleted ledgers, items
/// and other masters), each with its own grid, a column chooser, and
/// "Delete Permanently" / "Restore Selected" buttons. The header carries the
/// go-back button, "Empty Recycle Bin…" and "Refresh".
/// </summary>
public partial class RecycleBinView : UserControl
{
    public RecycleBinView()
    {
        InitializeComponent();
        // This runs on every DataContext change, so each RecycleBinViewModel assigned later also
        // gets Confirm wired to this view; a DataContext of any other type is left without it.
        DataContextChanged += (_, _) =>
        {
            // Confirmation dialogs are parented to this view.
            if (DataContext is RecycleBinViewModel vm)
                vm.Confirm = (title, message, yes) =>
                    ConfirmWindow.AskAsync(this, title, message, yes);
        };
    }
}

/*
 * Code-behind for the movement analysis control, which loads its layout and passes a double-tapped
 * grid row to the view model's OpenItem.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class MovementAnalysisView : UserControl
{
    public MovementAnalysisView()
    {
        InitializeComponent();
    }

    // Double-clicking an item row drills in to that item.
    private void OnItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Nothing happens unless the sender is a DataGrid with an ItemRow selected and the
        // DataContext is a MovementAnalysisViewModel.
        if (sender is DataGrid g && g.SelectedItem is MovementAnalysisViewModel.ItemRow item
            && DataContext is MovementAnalysisViewModel vm)
            vm.OpenItem(item);
    }
}

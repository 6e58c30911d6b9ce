/*
 * Avalonia code-behind that builds the view and, when Enter is pressed in search, loads stock
 * items through the bound view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class StockItemsView : UserControl
{
    public StockItemsView()
    {
        InitializeComponent();
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter in the search box runs the search.
        if (e.Key == Key.Enter && DataContext is StockItemsViewModel vm)
        {
            vm.LoadStockItemsCommand.Execute(null);
            // Marking the event handled stops the Enter key from bubbling further up the visual
            // tree.
            e.Handled = true;
        }
    }
}

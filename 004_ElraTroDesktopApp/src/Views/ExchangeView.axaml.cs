using Avalonia.Controls;
using Avalonia.Input;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class ExchangeView : UserControl
{
    public ExchangeView()
    {
        InitializeComponent();

        // Enter in the search box runs the search.
        ReferenceSearchBox.KeyDown += (_, e) =>
        {
            // The DataContext check skips the key when no ExchangeViewModel is attached.
            if (e.Key == Key.Enter && DataContext is ExchangeViewModel vm)
            {
                // Marks the key handled so the Enter press does not travel further and also
                // trigger another handler or the default action once the search has run.
                e.Handled = true;
                vm.FindReferencesCommand.Execute(null);
            }
        };

        // Double-click an old bill to reuse it.
        ReferencesGrid.DoubleTapped += (_, _) =>
            (DataContext as ExchangeViewModel)?.OpenReferenceCommand.Execute(null);
    }
}

using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

/// <summary>Quick add / edit stock item form.</summary>
public partial class StockItemFormView : UserControl
{
    public StockItemFormView()
    {
        // Loads the AXAML; its compiled bindings expect a StockItemFormViewModel DataContext.
        InitializeComponent();
    }
}

using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

/// <summary>Daily Stock — count-sheet grids (raw materials / finished stock) and item settings.</summary>
public partial class DailyStockView : UserControl
{
    /// <summary>
    /// Loads the markup, whose compiled bindings expect a DailyStockViewModel DataContext.
    /// </summary>
    public DailyStockView() => InitializeComponent();
}

/*
 * Avalonia user control whose constructor only loads its markup layout.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class MarketConnectView : UserControl
{
    public MarketConnectView()
    {
        // Builds the child controls from the paired XAML; without it the view stays empty.
        InitializeComponent();
    }
}

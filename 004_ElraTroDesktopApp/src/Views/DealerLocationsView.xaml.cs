/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class DealerLocationsView : UserControl
{
    public DealerLocationsView()
    {
        InitializeComponent();
    }
}

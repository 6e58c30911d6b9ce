/*
 * Avalonia user control whose constructor only loads the layout declared in its markup file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ElraTro.Desktop.App.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class PhysicalStockView : UserControl
{
    public PhysicalStockView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control whose constructor just loads the layout defined in its markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ElraTro.Desktop.App.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class GstRatesView : UserControl
{
    public GstRatesView()
    {
        InitializeComponent();
    }
}

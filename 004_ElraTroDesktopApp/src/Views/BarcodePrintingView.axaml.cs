/*
 * Avalonia user control whose constructor builds its layout from the paired AXAML markup.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class BarcodePrintingView : UserControl
{
    public BarcodePrintingView()
    {
        InitializeComponent();
    }
}

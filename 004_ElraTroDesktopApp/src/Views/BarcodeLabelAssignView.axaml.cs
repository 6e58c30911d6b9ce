/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class BarcodeLabelAssignView : UserControl
{
    public BarcodeLabelAssignView()
    {
        // Builds the child controls from the markup, so it must run first.
        InitializeComponent();
    }
}

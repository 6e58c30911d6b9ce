/*
 * Avalonia user control whose constructor loads its layout from the paired markup file.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace ElraTro.Desktop.App.Views;

public partial class VehiclesDriversView : UserControl
{
    public VehiclesDriversView()
    {
        // Builds the controls declared in the markup; nothing appears without it.
        InitializeComponent();
    }
}

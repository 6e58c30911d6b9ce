/*
 * Avalonia user control whose layout is defined in its paired markup.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class CostCentresView : UserControl
{
    public CostCentresView()
    {
        // Loads the markup; without this call the view shows nothing.
        InitializeComponent();
    }
}

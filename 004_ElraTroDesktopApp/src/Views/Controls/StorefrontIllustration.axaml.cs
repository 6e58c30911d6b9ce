/*
 * Control with no logic of its own; its visuals come from markup.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views.Controls;

public partial class StorefrontIllustration : UserControl
{
    public StorefrontIllustration()
    {
        // Loads the paired AXAML, without which the control shows nothing.
        InitializeComponent();
    }
}

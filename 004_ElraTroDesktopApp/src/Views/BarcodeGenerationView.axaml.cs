/*
 * Avalonia user control whose code-behind does nothing beyond loading its declared layout.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

/// <summary>"Barcode Generation Settings" form.</summary>
public partial class BarcodeGenerationView : UserControl
{
    public BarcodeGenerationView()
    {
        // Builds the control tree declared in the paired .axaml markup.
        InitializeComponent();
    }
}

using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class TallyImportView : UserControl
{
    /// <summary>
    /// Code-behind only loads layout; grid data comes from bindings.
    /// </summary>
    public TallyImportView()
    {
        // Loads the AXAML layout; must run before any named control is used.
        InitializeComponent();
    }
}

using Avalonia.Controls;

namespace ElraTro.Desktop.Client.Views.Shell;

/// <summary>
/// Code-behind of CompanyDataToolsPage.axaml: the layout and bindings come from the markup.
/// </summary>
public partial class CompanyDataToolsPage : UserControl
{
    public CompanyDataToolsPage()
    {
        InitializeComponent();
    }
}

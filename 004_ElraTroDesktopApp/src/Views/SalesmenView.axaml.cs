/*
 * Code-behind for an Avalonia user control whose content is defined in markup.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class SalesmenView : UserControl
{
    public SalesmenView()
    {
        // Loads the paired XAML so its controls exist before use.
        InitializeComponent();
    }
}

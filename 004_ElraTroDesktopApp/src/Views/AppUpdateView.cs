/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

#nullable disable
namespace ElraTro.Desktop.App.Views;

public partial class AppUpdateView : UserControl
{
    public AppUpdateView()
    {
        // Builds the child controls from markup; without it the view stays empty.
        InitializeComponent();
    }
}

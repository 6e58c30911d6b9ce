/*
 * Avalonia user control code-behind whose constructor just loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace ElraTro.Desktop.App.Views;

public partial class ReportsHubView : UserControl
{
    public ReportsHubView()
    {
        InitializeComponent();
    }
}

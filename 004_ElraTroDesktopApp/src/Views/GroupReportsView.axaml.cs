/*
 * Code-behind for an Avalonia user control that only loads its XAML-defined layout when
 * constructed.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class GroupReportsView : UserControl
{
    public GroupReportsView()
    {
        InitializeComponent();
    }
}

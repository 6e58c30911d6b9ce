/*
 * Avalonia user control whose constructor only builds its markup-defined content.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class BusinessMonitorView : UserControl
{
    public BusinessMonitorView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control whose constructor only builds its XAML-defined layout.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class ServerConsoleView : UserControl
{
    public ServerConsoleView()
    {
        InitializeComponent();
    }
}

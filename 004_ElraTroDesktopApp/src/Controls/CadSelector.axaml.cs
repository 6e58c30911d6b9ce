using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Controls;

public partial class CadSelector : UserControl
{
    public CadSelector()
    {
        InitializeComponent();
    }
}

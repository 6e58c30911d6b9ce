using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class InventoryMasterHubView : UserControl
{
    public InventoryMasterHubView()
    {
        InitializeComponent();
    }
}

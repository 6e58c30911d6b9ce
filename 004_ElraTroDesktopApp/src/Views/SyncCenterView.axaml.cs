using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

/// <summary>The in-app sync panel: state, sync actions and the open conflicts.</summary>
public partial class SyncCenterView : UserControl
{
    public SyncCenterView()
    {
        InitializeComponent();
    }
}

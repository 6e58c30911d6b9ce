using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherTypesView : UserControl
{
    public VoucherTypesView()
    {
        InitializeComponent();
    }
}

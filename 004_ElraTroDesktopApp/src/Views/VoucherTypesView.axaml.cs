using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherTypesView : UserControl
{
    /// <summary>
    /// Code-behind for the voucher types grid view; must stay parameterless for XAML.
    /// </summary>
    public VoucherTypesView()
    {
        // Loads the paired AXAML markup; controls are unavailable before this call.
        InitializeComponent();
    }
}

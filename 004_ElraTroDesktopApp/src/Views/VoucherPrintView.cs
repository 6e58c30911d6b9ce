using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

/// <summary>A4 print preview for the current voucher.</summary>
public partial class VoucherPrintView : UserControl
{
    /// <summary>
    /// Loads the AXAML layout; bindings expect a VoucherPrintViewModel DataContext.
    /// </summary>
    public VoucherPrintView() { InitializeComponent(); }
}

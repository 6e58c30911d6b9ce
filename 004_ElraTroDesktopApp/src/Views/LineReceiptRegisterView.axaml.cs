using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

/// <summary>The list of line receipts.</summary>
public partial class LineReceiptRegisterView : UserControl
{
    public LineReceiptRegisterView()
    {
        InitializeComponent();
    }
}

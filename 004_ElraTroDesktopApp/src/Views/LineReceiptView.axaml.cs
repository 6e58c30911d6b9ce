using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

/// <summary>Collecting a route's or load sheet's dues: customers to tick, collector and cash ledger.</summary>
public partial class LineReceiptView : UserControl
{
    public LineReceiptView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for an Avalonia user control whose content comes from XAML markup.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class InvoiceEditApprovalPanel : UserControl
{
    public InvoiceEditApprovalPanel()
    {
        // Builds the XAML-defined content; named controls exist only afterward.
        InitializeComponent();
    }
}

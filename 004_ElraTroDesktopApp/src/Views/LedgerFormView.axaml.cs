/*
 * Code-behind for an Avalonia user control whose layout comes entirely from its markup.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class LedgerFormView : UserControl
{
    public LedgerFormView()
    {
        // Builds the control tree from the paired markup file.
        InitializeComponent();
    }
}

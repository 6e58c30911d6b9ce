/*
 * Avalonia user control whose constructor only builds the controls declared in its markup.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class GroupPaymentApprovalsView : UserControl
{
    public GroupPaymentApprovalsView()
    {
        InitializeComponent();
    }
}

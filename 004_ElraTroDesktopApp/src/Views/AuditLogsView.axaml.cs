/*
 * Avalonia user control whose constructor loads its markup through the generated initializer.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class AuditLogsView : UserControl
{
    public AuditLogsView() => InitializeComponent(true);
}

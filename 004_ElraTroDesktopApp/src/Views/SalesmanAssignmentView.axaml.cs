/*
 * Avalonia user control whose only logic is loading its markup-defined layout.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class SalesmanAssignmentView : UserControl
{
    /// <summary>
    /// InitializeComponent must run before any code touches the control's named children.
    /// </summary>
    public SalesmanAssignmentView() { InitializeComponent(); }
}

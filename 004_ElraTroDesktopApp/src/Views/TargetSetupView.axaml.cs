/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class TargetSetupView : UserControl
{
    /// <summary>
    /// Builds the controls declared in the paired XAML file.
    /// </summary>
    public TargetSetupView() => InitializeComponent();
}

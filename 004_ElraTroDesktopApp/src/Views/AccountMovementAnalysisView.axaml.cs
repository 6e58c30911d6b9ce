/*
 * Code-behind for an Avalonia user control whose constructor builds it from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ElraTro.Desktop.App.Views;

public partial class AccountMovementAnalysisView : UserControl
{
    /// <summary>
    /// InitializeComponent must run here so the control's XAML-defined content is loaded.
    /// </summary>
    public AccountMovementAnalysisView() => InitializeComponent();
}

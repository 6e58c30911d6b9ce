/*
 * Builds wrapped text blocks in code for this view: one shows the check result of the data
 * context's Newest item, the other shows any caller-supplied binding drawn with the "Ink" brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Core;

namespace ElraTro.Desktop.App.Views;

public partial class CompanyDataToolsView : UserControl
{
    private static Control BuildNewestCheckResultText()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(6, 4, 6, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new Binding("Newest.CheckResult"));
        return text;
    }

    private Control BuildInkLineText(IBinding textBinding)
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2)
        };
        text.Bind(TextBlock.TextProperty, textBinding);
        // FindResource searches upward from this control, which is why this method is not static;
        // a missing or non-brush resource leaves Foreground null.
        text.Foreground = this.FindResource("Ink") as IBrush;
        return text;
    }
}

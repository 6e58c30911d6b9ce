/*
 * Creates a text block that shows the Title property of its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace ElraTro.Desktop.App.Views;

public partial class QuotationsView : UserControl
{
    private static TextBlock CreateTitleTextBlock()
    {
        var textBlock = new TextBlock();
        // The binding resolves against the DataContext once it is set and follows later changes.
        textBlock.Bind(TextBlock.TextProperty, new Binding("Title"));
        return textBlock;
    }
}

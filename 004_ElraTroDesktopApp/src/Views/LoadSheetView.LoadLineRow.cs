/*
 * Builds a two-column row whose four text blocks bind to Title, Subtitle, Value and Caption on the
 * row's data context. Labels stack on the left and figures stack right-aligned on the right.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using ElraTro.Desktop.App.ViewModels;
using System.Text.Json;

namespace ElraTro.Desktop.App.Views;

public partial class LoadSheetView : UserControl
{
    private Control BuildLoadLineRow()
    {
        // The as cast yields null when the found resource is not an IBrush.
        var mutedBrush = this.FindResource("InkMuted") as IBrush;

        // The star column takes the leftover width and the Auto column fits its content, so a long
        // title is trimmed with an ellipsis instead of pushing the value aside.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var left = new StackPanel { Spacing = 1 };
        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // These bindings name no source, so they resolve against whatever DataContext the row
        // inherits from its host.
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        left.Children.Add(title);

        var subtitle = new TextBlock
        {
            Foreground = mutedBrush,
            FontSize = 12
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        left.Children.Add(subtitle);
        row.Children.Add(left);

        var right = new StackPanel
        {
            Spacing = 1,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Without this the panel stays in column 0 and overlaps the left stack.
        Grid.SetColumn(right, 1);

        var value = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        right.Children.Add(value);

        var caption = new TextBlock
        {
            Foreground = mutedBrush,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
        right.Children.Add(caption);
        row.Children.Add(right);

        return row;
    }
}

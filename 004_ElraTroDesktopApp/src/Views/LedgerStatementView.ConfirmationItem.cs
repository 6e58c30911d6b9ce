/*
 * Builds, in code, the visual row for one confirmation entry: a wrapped message with an optional
 * grey detail line on the left and a remove button on the right. All bindings resolve against the
 * row's own data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class LedgerStatementView : UserControl
{
    private static Control BuildConfirmationItem()
    {
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var texts = new StackPanel();
        root.Children.Add(texts);

        var message = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap
        };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        message.Bind(TextBlock.ForegroundProperty, new Binding("IsError") { Converter = UiConverters.BoolToErrorBrush });
        texts.Children.Add(message);

        var detail = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(Color.FromArgb(255, 100, 116, 139)),
            TextWrapping = TextWrapping.Wrap
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // The detail line collapses when Detail is null or empty, so entries without one show no
        // blank gap.
        detail.Bind(Visual.IsVisibleProperty, new Binding("Detail") { Converter = StringConverters.IsNotNullOrEmpty });
        texts.Children.Add(detail);

        var remove = new Button
        {
            Content = "✕",
            Padding = new Thickness(6, 0, 6, 0)
        };
        Grid.SetColumn(remove, 1);
        remove.Classes.Add("ghost");
        ToolTip.SetTip(remove, "Remove this confirmation");
        // The row's DataContext is the item, so the command is looked up on the nearest
        // ItemsControl ancestor's DataContext instead.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.DeleteConfirmationCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // An empty binding passes the whole item as the parameter, identifying which confirmation
        // to delete.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        root.Children.Add(remove);

        return root;
    }
}

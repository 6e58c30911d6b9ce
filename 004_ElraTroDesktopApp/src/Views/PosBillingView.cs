/*
 * Builds one summary row in code: a grid with the bound item's Mode on the left and its Amount on
 * the right.
 */
namespace ElraTro.Desktop.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Metadata;
using Avalonia.Threading;
using ElraTro.Desktop.App.ViewModels;

public partial class PosBillingView : UserControl
{
    private static Control BuildSummaryRow()
    {
        // The star column gives the label the spare width, while Auto keeps the amount at its
        // natural width, flush right.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 1, 0, 1)
        };

        var label = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // No source is given, so both bindings resolve against the row's inherited DataContext.
        label.Bind(TextBlock.TextProperty, new Binding("Mode"));
        label.Classes.Add("sumlabel");
        grid.Children.Add(label);

        var value = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(value, 1);
        // N2 shows 1234.5 as 1,234.50 under an en-US culture.
        value.Bind(TextBlock.TextProperty, new Binding("Amount") { StringFormat = "{0:N2}" });
        value.Classes.Add("sumvalue");
        grid.Children.Add(value);

        return grid;
    }
}

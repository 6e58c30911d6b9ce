/*
 * Builds in code the visual templates for the quotations view: a grid row for each quotation line,
 * and a picker entry for a saved terms template. Every control binds by property path, mostly
 * against the line row that is its data context. The remove button instead reaches up to the
 * enclosing UserControl's data context for its command and passes the row itself as the parameter.
 * Two local helpers make the numeric editors and the right-aligned money text and place each in
 * its grid column.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class QuotationsView : UserControl
{
    /// <summary>
    /// One quotation line, in the nine columns of the line header: item (with HSN), quantity, DP,
    /// margin %, last sold rate (with "Use"), rate, amount, margin and a remove button.
    /// </summary>
    private static Control BuildLineRowTemplate()
    {
        // Only the first column is star-sized, so the item cell takes all leftover width. The nine
        // definitions match columns 0 to 8 used below.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,90,110,100,140,110,110,110,40"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        // The item panel sets no column, so it lands in column 0 by default.
        var item = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        item.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding(nameof(QuotationLineRow.ItemName))
        });
        // The HSN caption is hidden when HsnCode is null or empty; a code of 8536 would read "HSN
        // 8536".
        var hsn = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(QuotationLineRow.HsnCode)) { StringFormat = "HSN {0}" },
            [!Visual.IsVisibleProperty] = new Binding(nameof(QuotationLineRow.HsnCode)) { Converter = StringConverters.IsNotNullOrEmpty }
        };
        hsn.Classes.Add("caption");
        item.Children.Add(hsn);
        row.Children.Add(item);

        row.Children.Add(Number(nameof(QuotationLineRow.Quantity), 1));
        row.Children.Add(Number(nameof(QuotationLineRow.DpPrice), 2));
        var margin = Number(nameof(QuotationLineRow.MarginPercent), 3);
        // The watermark shows GlobalMargin as placeholder text while this box is empty.
        margin.Bind(NumericUpDown.WatermarkProperty, new Binding(nameof(QuotationLineRow.GlobalMargin)));
        row.Children.Add(margin);

        var lastSold = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0) };
        var lastRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        lastRow.Children.Add(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding(nameof(QuotationLineRow.LastSaleRate)) { StringFormat = "{0:N2}" }
        });
        // This binds against the line row's own data context, unlike the remove button.
        var use = new Button { Content = "Use", Padding = new Thickness(6, 0), [!Button.CommandProperty] = new Binding("UseLastSaleCommand") };
        use.Classes.Add("ghost");
        // The button is hidden when LastSaleRate is null, so there is never an offer to apply a
        // missing rate.
        use.Bind(Visual.IsVisibleProperty, new Binding(nameof(QuotationLineRow.LastSaleRate)) { Converter = ObjectConverters.IsNotNull });
        lastRow.Children.Add(use);
        lastSold.Children.Add(lastRow);
        var caption = new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(nameof(QuotationLineRow.LastSaleCaption)) };
        caption.Classes.Add("caption");
        lastSold.Children.Add(caption);
        Grid.SetColumn(lastSold, 4);
        row.Children.Add(lastSold);

        row.Children.Add(Money(nameof(QuotationLineRow.Rate), 5));
        row.Children.Add(Money(nameof(QuotationLineRow.Amount), 6));
        row.Children.Add(Money(nameof(QuotationLineRow.LineMargin), 7));

        var remove = new Button { Content = "✕", Padding = new Thickness(6, 0), HorizontalAlignment = HorizontalAlignment.Center };
        remove.Classes.Add("ghost");
        // The row's data context is the line, but RemoveLineCommand sits on the view's data
        // context, so the binding searches up for the nearest UserControl.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveLineCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // "." passes the bound line row itself, telling the command which line to drop.
        remove.Bind(Button.CommandParameterProperty, new Binding("."));
        Grid.SetColumn(remove, 8);
        row.Children.Add(remove);
        return row;

        static NumericUpDown Number(string path, int column)
        {
            // The box has no spinner and a minimum of 0. "0.###" shows up to three decimals
            // without trailing zeros, so 2.5 shows "2.5" and 1.23456 shows "1.235". TwoWay sends
            // edits back to the row.
            var box = new NumericUpDown
            {
                ShowButtonSpinner = false,
                Minimum = 0,
                FormatString = "0.###",
                Margin = new Thickness(4, 0),
                [!NumericUpDown.ValueProperty] = new Binding(path) { Mode = BindingMode.TwoWay }
            };
            Grid.SetColumn(box, column);
            return box;
        }

        static TextBlock Money(string path, int column)
        {
            // This is read-only display. N2 gives two decimals with digit grouping under the
            // current culture, so 12345.6 shows as "12,345.60" in English formatting.
            var text = new TextBlock
            {
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0),
                [!TextBlock.TextProperty] = new Binding(path) { StringFormat = "{0:N2}" }
            };
            Grid.SetColumn(text, column);
            return text;
        }
    }

    /// <summary>A saved terms template in the picker: its title, marked when it is the default.</summary>
    private static Control BuildTermTemplateItem()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("Title") });
        // Visibility binds straight to the IsDefault boolean, so only the default template shows
        // the marker.
        var star = new TextBlock { Text = "★ default", FontSize = 11, [!Visual.IsVisibleProperty] = new Binding("IsDefault") };
        panel.Children.Add(star);
        return panel;
    }
}

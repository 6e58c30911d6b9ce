/*
 * Builds a clickable tile for one quick-pick item in code. The tile is a bordered button holding
 * three stacked text lines (name, stock and rate), each bound to the item that is the tile's
 * DataContext. Clicking runs the surrounding view's QuickPickItemCommand with that item. Brushes
 * come from named resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherEntryView : UserControl
{
    private Button BuildItemTile()
    {
        var button = new Button();

        // The tile's own DataContext is the item, so the command is found on the nearest ancestor
        // UserControl's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.QuickPickItemCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty binding passes the whole item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // The as cast leaves the brush null if the resource is missing or isn't a brush.
        button.Background = this.FindResource("SurfaceSoft") as IBrush;
        button.BorderBrush = this.FindResource("Line") as IBrush;
        button.BorderThickness = new Thickness(1, 1, 1, 1);
        button.CornerRadius = new CornerRadius(6, 6, 6, 6);
        button.Padding = new Thickness(10, 8, 10, 8);
        button.MinWidth = 130;
        button.MaxWidth = 180;

        var panel = new StackPanel
        {
            Spacing = 3
        };
        button.Content = panel;

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.FontWeight = FontWeight.SemiBold;
        nameText.FontSize = 12;
        nameText.Foreground = this.FindResource("Ink") as IBrush;
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        panel.Children.Add(nameText);

        var stockText = new TextBlock();
        // The 0.## format drops trailing zeros, so 12.50 shows "Stock: 12.5" and 3 shows "Stock:
        // 3".
        stockText.Bind(TextBlock.TextProperty, new Binding("CurrentStockQty")
        {
            StringFormat = "Stock: {0:0.##}"
        });
        stockText.FontSize = 10.5;
        stockText.Foreground = this.FindResource("InkMuted") as IBrush;
        panel.Children.Add(stockText);

        var rateText = new TextBlock();
        // N2 always shows two decimals with group separators, so 1234.5 shows "₹ 1,234.50" in a
        // comma-grouping culture.
        rateText.Bind(TextBlock.TextProperty, new Binding("SalesRate")
        {
            StringFormat = "₹ {0:N2}"
        });
        rateText.FontSize = 12;
        rateText.FontWeight = FontWeight.Bold;
        rateText.Foreground = this.FindResource("BrandBlue") as IBrush;
        panel.Children.Add(rateText);

        return button;
    }
}

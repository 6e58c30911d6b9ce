/*
 * Builds one clickable product tile for a list: the tile binds to an item's Name, Code and Price,
 * and clicking it sends that same item to the add command of the view model that owns the
 * surrounding ItemsControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

public partial class PosBillingView : UserControl
{
    private static Control BuildItemTile()
    {
        var button = new Button { Margin = new Thickness(0, 0, 0, 8) };
        button.Classes.Add("tile");
        // The tile's own DataContext is the item, so the command is found by walking up to the
        // nearest ItemsControl and reading AddItemCommand from its DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.AddItemCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less Binding passes the item itself as the parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        button.Content = grid;

        var details = new StackPanel();
        grid.Children.Add(details);

        var name = new TextBlock();
        details.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.FontWeight = FontWeight.SemiBold;

        var caption = new TextBlock();
        details.Children.Add(caption);
        caption.Bind(TextBlock.TextProperty, new Binding("Code"));
        caption.Classes.Add("caption");

        var price = new TextBlock();
        grid.Children.Add(price);
        // Column 1 is Auto, so the price keeps its own width and the name column takes the rest.
        Grid.SetColumn(price, 1);
        // N2 gives two decimals with culture grouping, e.g. 1234.5 shows as ₹1,234.50.
        price.Bind(TextBlock.TextProperty, new Binding("Price") { StringFormat = "₹{0:N2}" });
        price.VerticalAlignment = VerticalAlignment.Center;
        price.FontWeight = FontWeight.SemiBold;

        return button;
    }
}

/*
 * Builds list-row controls in code: a column-order row with a caption and two move buttons, and
 * text cells bound to one property. Rows carry the item as DataContext, so the buttons reach
 * commands on the enclosing UserControl's DataContext and pass the item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherEntryView : UserControl
{
    /// Column order row: caption plus move-left / move-right buttons bound to the view model.
    private static Control BuildColumnOrderRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 1, 0, 1)
        };

        var caption = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(caption);

        // Buttons fill the two Auto columns, leaving the star column's remaining width to the
        // caption.
        grid.Children.Add(CreateMoveButton(1, "▲", "Move left", "MoveItemColumnLeftCommand"));
        grid.Children.Add(CreateMoveButton(2, "▼", "Move right", "MoveItemColumnRightCommand"));

        return grid;
    }

    private static Button CreateMoveButton(int column, string glyph, string tip, string commandName)
    {
        var button = new Button
        {
            Content = glyph,
            Padding = new Thickness(6, 0, 6, 0)
        };
        Grid.SetColumn(button, column);
        button.Classes.Add("ghost");
        ToolTip.SetTip(button, tip);
        // Walks up to the nearest UserControl ancestor, so the command is read from the view's
        // DataContext rather than from the row item.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty path binds the row's item itself.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private static Control BuildDisplayNameCell() => BuildTextCell("DisplayName");

    private static Control BuildNameCell() => BuildTextCell("Name");

    /// <summary>
    /// The path is resolved against each row's DataContext.
    /// </summary>
    private static Control BuildTextCell(string path)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }
}

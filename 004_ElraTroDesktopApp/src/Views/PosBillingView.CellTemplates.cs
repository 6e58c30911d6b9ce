/*
 * Builds, in code, the cell controls for three billing-grid columns: description, quantity and
 * unit. Each method returns a new control tree whose source-less bindings resolve against the row
 * item the cell inherits as its DataContext. The quantity buttons instead look up their commands
 * on the enclosing DataGrid's DataContext and pass the row item as the parameter. Only the
 * description cell needs the view instance, for resource lookup and for its key handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

public partial class PosBillingView : UserControl
{
    private static class CellTemplates
    {
        /// <summary>
        /// Grid with a star text column and an Auto button column; the text fills the remaining
        /// width and trims, while the edit button keeps its natural size at the right.
        /// </summary>
        public static Control BuildDescriptionCell(PosBillingView view)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 2, 0)
            };

            var descriptionText = new TextBlock();
            grid.Children.Add(descriptionText);
            // A Binding with only a path reads from the inherited DataContext, here the row item's
            // Description.
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            descriptionText.TextTrimming = TextTrimming.CharacterEllipsis;
            descriptionText.MaxLines = 1;
            descriptionText.VerticalAlignment = VerticalAlignment.Center;
            // If InkSoft cannot be found, the text keeps its default foreground; a resource that
            // is not a brush yields null through the as cast.
            if (view.TryFindResource("InkSoft", out var inkSoft))
            {
                descriptionText.Foreground = inkSoft as IBrush;
            }
            descriptionText.FontSize = 12.5;
            // The text is cut to one line with an ellipsis, so the tooltip bound to the same
            // property shows the full, possibly multiline, description.
            descriptionText.Bind(ToolTip.TipProperty, new Binding("Description"));

            var editButton = new Button();
            grid.Children.Add(editButton);
            // Column 1 is the Auto column.
            Grid.SetColumn(editButton, 1);
            editButton.Content = "✎";
            editButton.Padding = new Thickness(6, 2, 6, 2);
            editButton.FontSize = 12;
            editButton.Classes.Add("ghost");
            ToolTip.SetTip(editButton, "Write the item description (several lines) - printed under the item");

            var flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight
            };
            var flyoutPanel = new StackPanel
            {
                Width = 320,
                Spacing = 6
            };
            flyout.Content = flyoutPanel;

            flyoutPanel.Children.Add(new TextBlock
            {
                Text = "Item description - printed under the item",
                FontWeight = FontWeight.SemiBold,
                FontSize = 12.5
            });

            var descriptionBox = new TextBox();
            flyoutPanel.Children.Add(descriptionBox);
            // TextBox.Text binds two-way by default in Avalonia, so edits here update Description
            // and the trimmed text block in the cell follows.
            descriptionBox.Bind(TextBox.TextProperty, new Binding("Description"));
            // Lets Enter insert line breaks, which wrap inside the fixed 110-pixel-high box.
            descriptionBox.AcceptsReturn = true;
            descriptionBox.TextWrapping = TextWrapping.Wrap;
            descriptionBox.Height = 110;
            // Every key press in the box also goes to the view's handler, which is why this method
            // takes the view.
            descriptionBox.KeyDown += view.OnDescriptionKeyDown;
            descriptionBox.Watermark = "e.g. Serial no. 12345\nWarranty 1 year";

            var hintText = new TextBlock
            {
                Text = "Enter starts a new line. Click outside or press Esc when done.",
                FontSize = 11
            };
            flyoutPanel.Children.Add(hintText);
            if (view.TryFindResource("InkSoft", out var hintInk))
            {
                hintText.Foreground = hintInk as IBrush;
            }

            // Assigning the flyout makes a click on the button open it below, aligned to the
            // button's right edge.
            editButton.Flyout = flyout;
            return grid;
        }

        public static Control BuildQuantityCell()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var decreaseButton = new Button { Content = "−" };
            panel.Children.Add(decreaseButton);
            decreaseButton.Classes.Add("secondary");
            decreaseButton.Width = 26;
            decreaseButton.Height = 26;
            decreaseButton.Padding = new Thickness(0);
            decreaseButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            decreaseButton.VerticalContentAlignment = VerticalAlignment.Center;
            // The cell's own DataContext is the row item, so the binding walks up to the DataGrid
            // and reads the command from the grid's DataContext.
            decreaseButton.Bind(Button.CommandProperty, new Binding("DataContext.DecrementQuantityCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
            });
            // An empty Binding passes the row item itself, telling the shared command which line
            // to change.
            decreaseButton.Bind(Button.CommandParameterProperty, new Binding());

            var quantityText = new TextBlock();
            panel.Children.Add(quantityText);
            // Format 0.### drops trailing zeros and keeps up to three decimals: 2 shows as "2",
            // 1.250 as "1.25", 0.12345 as "0.123".
            quantityText.Bind(TextBlock.TextProperty, new Binding("Quantity") { StringFormat = "{0:0.###}" });
            quantityText.MinWidth = 30;
            quantityText.TextAlignment = TextAlignment.Center;
            quantityText.VerticalAlignment = VerticalAlignment.Center;
            quantityText.FontWeight = FontWeight.Bold;

            var increaseButton = new Button { Content = "+" };
            panel.Children.Add(increaseButton);
            increaseButton.Classes.Add("secondary");
            increaseButton.Width = 26;
            increaseButton.Height = 26;
            increaseButton.Padding = new Thickness(0);
            increaseButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            increaseButton.VerticalContentAlignment = VerticalAlignment.Center;
            increaseButton.Bind(Button.CommandProperty, new Binding("DataContext.IncrementQuantityCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
            });
            increaseButton.Bind(Button.CommandParameterProperty, new Binding());

            return panel;
        }

        public static Control BuildUnitCell()
        {
            var unitButton = new Button();
            unitButton.Classes.Add("secondary");
            unitButton.Padding = new Thickness(4, 2, 4, 2);
            unitButton.FontSize = 11;
            unitButton.Bind(ContentControl.ContentProperty, new Binding("ActiveUnit"));
            // Unlike the quantity buttons, this command lives on the row item itself, so no
            // ancestor lookup or parameter is needed.
            unitButton.Bind(Button.CommandProperty, new Binding("ToggleUnitCommand"));
            // Rows without an alternate unit get a disabled button that still shows the active
            // unit.
            unitButton.Bind(InputElement.IsEnabledProperty, new Binding("HasAlternateUnit"));
            ToolTip.SetTip(unitButton, "Click to toggle between Primary and Alternate Unit");
            return unitButton;
        }
    }
}

/*
 * Builds in code the visual tree for one financial statement row, with every value bound by
 * property name. BuildStatementRow makes a bordered five-column grid: a star-sized label column
 * holding an indent, a chevron slot and the name, then four fixed-width amount columns from
 * BuildAmountCell. Indent, chevrons, name, fonts and amounts are read from each row's own data
 * context. Each amount column's visibility is read from the enclosing UserControl's DataContext
 * instead, so one flag shows or hides that column in every row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views
{
    public partial class FinancialStatementView : UserControl
    {
        // Row template of the statement: indented label with expand chevrons and four amount cells.
        private static Control BuildStatementRow()
        {
            var row = new Border();
            row.Classes.Add("rRow");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto")
            };
            row.Child = grid;

            var labelPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            grid.Children.Add(labelPanel);

            var indent = new Panel();
            // The empty panel is only a spacer: the bound Indent value becomes its Margin, so it
            // must convert to a Thickness, and its left part pushes the chevron and label to the
            // right.
            indent.Bind(Layoutable.MarginProperty, new Binding("Indent"));
            labelPanel.Children.Add(indent);

            var chevronHost = new Panel
            {
                Width = 24,
                Height = 20
            };
            // While ShowChevronSlot is false, the hidden slot takes no space in the horizontal
            // StackPanel, so the label moves left by its 24-pixel width.
            chevronHost.Bind(Visual.IsVisibleProperty, new Binding("ShowChevronSlot"));
            chevronHost.VerticalAlignment = VerticalAlignment.Center;
            labelPanel.Children.Add(chevronHost);

            var collapsedChevron = new Path();
            collapsedChevron.Classes.Add("rChev");
            // Both chevrons sit in the same host and are toggled by separate flags. This one
            // points right, and the next one points down.
            collapsedChevron.Data = Geometry.Parse("M 1,1 L 5,5 L 1,9");
            collapsedChevron.Bind(Visual.IsVisibleProperty, new Binding("ShowChevronRight"));
            chevronHost.Children.Add(collapsedChevron);

            var expandedChevron = new Path();
            expandedChevron.Classes.Add("rChev");
            expandedChevron.Data = Geometry.Parse("M 1,1 L 5,5 L 9,1");
            expandedChevron.Bind(Visual.IsVisibleProperty, new Binding("ShowChevronDown"));
            chevronHost.Children.Add(expandedChevron);

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            label.Bind(TextBlock.FontWeightProperty, new Binding("Weight"));
            label.Bind(TextBlock.FontStyleProperty, new Binding("Style"));
            label.Bind(TextBlock.ForegroundProperty, new Binding("NameBrush"));
            label.FontSize = 13.5;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.Margin = new Thickness(4, 0, 0, 0);
            labelPanel.Children.Add(label);

            // The column indices 1 to 4 match the four Auto columns, and the fixed widths keep
            // amounts lined up from row to row.
            grid.Children.Add(BuildAmountCell(1, 170, "ShowTbOpening", "OpeningBalance"));
            grid.Children.Add(BuildAmountCell(2, 190, "ShowTbDebit", "Debit"));
            grid.Children.Add(BuildAmountCell(3, 190, "ShowTbCredit", "Credit"));
            grid.Children.Add(BuildAmountCell(4, 180, "ShowTbClosing", "ClosingBalance"));

            return row;
        }

        private static Panel BuildAmountCell(int column, double width, string visibilityProperty, string textProperty)
        {
            var cell = new Panel();
            Grid.SetColumn(cell, column);
            cell.Width = width;
            // The path is "DataContext." plus the flag name, so "ShowTbDebit" becomes
            // "DataContext.ShowTbDebit" on the nearest UserControl ancestor. A hidden cell lets
            // its Auto column shrink.
            cell.Bind(Visual.IsVisibleProperty, new Binding("DataContext." + visibilityProperty)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });

            var amount = new TextBlock();
            amount.Classes.Add("rTd");
            amount.Classes.Add("num");
            amount.Bind(TextBlock.TextProperty, new Binding(textProperty));
            // The amount's weight comes from AmountWeight rather than the label's Weight, while
            // both share the same Style.
            amount.Bind(TextBlock.FontWeightProperty, new Binding("AmountWeight"));
            amount.Bind(TextBlock.FontStyleProperty, new Binding("Style"));
            cell.Children.Add(amount);

            return cell;
        }
    }
}

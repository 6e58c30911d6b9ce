/*
 * Builds the cell controls for a horizontal row of cells in code. Static templates create one
 * Border wrapping a right-aligned TextBlock for each item, and a horizontal StackPanel places
 * these cells side by side. Every varying property is bound by name to the item's DataContext:
 * Width, Text and Tip for all cells, plus Background, Brush and Weight for value cells.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace ElraTro.Desktop.App.Views
{
    public partial class TradingPlView : UserControl
    {
        /// <summary>
        /// Templates are static, so all views share one instance, but each use still builds a fresh
        /// Border and TextBlock and ignores both lambda arguments.
        /// </summary>
        private static readonly FuncDataTemplate<object> ValueCellTemplate = new((_, _) => BuildValueCell());

        /// <summary>
        /// A horizontal panel with no fixed widths lets each cell's bound Width set its column
        /// size.
        /// </summary>
        private static readonly FuncTemplate<Panel?> CellsPanelTemplate =
            new(() => new StackPanel { Orientation = Orientation.Horizontal });

        private static readonly FuncDataTemplate<object> HeaderCellTemplate = new((_, _) => BuildHeaderCell());

        private static Control BuildValueCell()
        {
            var cell = new Border();
            cell.Bind(Layoutable.WidthProperty, new Binding("Width"));
            cell.Bind(Border.BackgroundProperty, new Binding("Background"));
            cell.Padding = new Thickness(8, 6, 12, 6);
            cell.Bind(ToolTip.TipProperty, new Binding("Tip"));

            var text = new TextBlock();
            cell.Child = text;
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            text.Bind(TextBlock.ForegroundProperty, new Binding("Brush"));
            text.Bind(TextBlock.FontWeightProperty, new Binding("Weight"));
            text.FontSize = 13.5;
            text.HorizontalAlignment = HorizontalAlignment.Right;
            text.VerticalAlignment = VerticalAlignment.Center;
            return cell;
        }

        private static Control BuildHeaderCell()
        {
            var cell = new Border();
            cell.Bind(Layoutable.WidthProperty, new Binding("Width"));
            cell.Padding = new Thickness(8, 0, 12, 0);
            cell.Bind(ToolTip.TipProperty, new Binding("Tip"));
            // A non-null Background makes the whole padded border hit-testable, so the tooltip
            // appears anywhere in the cell, not only over the text.
            cell.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);

            var text = new TextBlock();
            cell.Child = text;
            // The header text gets its look from styles that match the rTh class, not from local
            // font settings as in value cells.
            text.Classes.Add("rTh");
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            text.HorizontalAlignment = HorizontalAlignment.Right;
            return cell;
        }
    }
}

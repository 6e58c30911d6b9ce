/*
 * Builds the visual tree of one P&L line: a bordered horizontal strip with a fixed-width caption
 * column, followed by a list of value cells. Every visual setting comes from bindings on the
 * TradingPlLineItem data context. So one template serves each row, and the item alone decides the
 * indent, chevron state, fonts, colours and cells. BuildPlRowTemplate wraps BuildPlRow in a typed
 * FuncDataTemplate. The cells use the class's CellsPanelTemplate and ValueCellTemplate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ElraTro.Desktop.App.ViewModels;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace ElraTro.Desktop.App.Views;

/// <summary>The P&amp;L row template: a frozen particulars column (indent, chevron, caption) and the value cells.</summary>
public partial class TradingPlView
{
    /// <summary>
    /// Both lambda arguments (the item and the namescope) are ignored: each row gets a fresh tree,
    /// and the item's values arrive only through the bindings below.
    /// </summary>
    private static IDataTemplate BuildPlRowTemplate() =>
        new FuncDataTemplate<TradingPlLineItem>((_, _) => BuildPlRow());

    private static Control BuildPlRow()
    {
        // Only the border colour is fixed. The background and border thickness are bound, so each
        // line item chooses its own shading and rule lines.
        var row = new Border { BorderBrush = new ImmutableSolidColorBrush(0xFFE0E4E8u) };
        row.Bind(Border.BackgroundProperty, new Binding(nameof(TradingPlLineItem.Background)));
        row.Bind(Border.BorderThicknessProperty, new Binding(nameof(TradingPlLineItem.RowBorder)));

        var rowPanel = new StackPanel { Orientation = Orientation.Horizontal };
        row.Child = rowPanel;

        // The fixed column is drawn above the value cells wherever they overlap.
        var frozen = new Border { ZIndex = 1 };
        frozen.Classes.Add("frz");
        rowPanel.Children.Add(frozen);
        // Repeats the row's Background binding so the fixed column is opaque and cells drawn under
        // it do not show through.
        var frozenBackground = new Border();
        frozenBackground.Bind(Border.BackgroundProperty, new Binding(nameof(TradingPlLineItem.Background)));
        frozen.Child = frozenBackground;

        // 340 wide, as the PARTICULARS header above it.
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Width = 340,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        frozenBackground.Child = header;

        var indent = new Panel();
        // Depth is shown by this empty panel's bound margin, which pushes the chevron and caption
        // right.
        indent.Bind(Layoutable.MarginProperty, new Binding(nameof(TradingPlLineItem.Indent)));
        header.Children.Add(indent);

        // When ShowChevronSlot is false the hidden slot takes no layout space, so the caption
        // moves left by its 20 pixels.
        var chevron = new Panel { Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center };
        chevron.Bind(Visual.IsVisibleProperty, new Binding(nameof(TradingPlLineItem.ShowChevronSlot)));
        // Two overlaid paths in the same slot: a right-pointing chevron and a down-pointing one,
        // each shown by its own flag on the item.
        chevron.Children.Add(Chevron("M 1,1 L 5,5 L 1,9", nameof(TradingPlLineItem.ShowChevronRight)));
        chevron.Children.Add(Chevron("M 1,1 L 5,5 L 9,1", nameof(TradingPlLineItem.ShowChevronDown)));
        header.Children.Add(chevron);

        // Labels longer than 300 are cut with an ellipsis inside the 340-wide header.
        var caption = new TextBlock { MaxWidth = 300, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6) };
        caption.Bind(TextBlock.TextProperty, new Binding(nameof(TradingPlLineItem.Label)));
        caption.Bind(TextBlock.FontWeightProperty, new Binding(nameof(TradingPlLineItem.Weight)));
        caption.Bind(TextBlock.FontStyleProperty, new Binding(nameof(TradingPlLineItem.Style)));
        caption.Bind(TextBlock.FontSizeProperty, new Binding(nameof(TradingPlLineItem.Size)));
        caption.Bind(TextBlock.ForegroundProperty, new Binding(nameof(TradingPlLineItem.NameBrush)));
        header.Children.Add(caption);

        var cells = new ItemsControl { ItemsPanel = CellsPanelTemplate, ItemTemplate = ValueCellTemplate };
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(TradingPlLineItem.Cells)));
        rowPanel.Children.Add(cells);
        return row;

        static ShapePath Chevron(string data, string visibleWhen)
        {
            var path = new ShapePath { Data = Geometry.Parse(data) };
            path.Classes.Add("rChev");
            path.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
            return path;
        }
    }
}

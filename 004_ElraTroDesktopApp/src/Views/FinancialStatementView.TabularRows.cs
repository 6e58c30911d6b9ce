using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// FinancialStatementView — tabular statement rows.
///
/// Each row shows an indent, an expand/collapse chevron for rows with children,
/// the row title and the amount column. Styling comes from the bound row item
/// and the .rRow / .rChev / .rTd.num style classes.
/// </summary>
public partial class FinancialStatementView : UserControl
{
    // ── Row rendering ──────────────────────────────────────────────────────

    private static readonly FuncDataTemplate<object> RowTemplate = new((_, _) => BuildRowBorder());

    private static readonly FuncTemplate<Panel?> RowsPanelTemplate = new(BuildRowsPanel);

    private static Border BuildRowBorder()
    {
        var border = new Border
        {
            Classes = { "rRow" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            }
        };

        // The cast cannot fail because Child was just set to a Grid.
        var grid = (Grid)border.Child!;

        // Left column: indent / chevron / title
        var label = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // An empty spacer whose bound margin sets the indent depth for the row's level.
        label.Children.Add(new Panel { [!Layoutable.MarginProperty] = new Binding("Indent") });

        // Hidden when the row has no children; a hidden control takes no layout space, so leaf
        // titles sit 24 px further left than parent titles at the same indent.
        var chevrons = new Panel
        {
            Width = 24,
            Height = 20,
            [!Visual.IsVisibleProperty] = new Binding("ShowChevronSlot"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Both chevrons share one cell. The bound item must keep ShowChevronRight and ShowChevronDown
        // opposite, or both or neither show. This one points right; the next points down.
        chevrons.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Classes = { "rChev" },
            Data = Avalonia.Media.Geometry.Parse("M 1,1 L 5,5 L 1,9"),
            [!Visual.IsVisibleProperty] = new Binding("ShowChevronRight"),
        });
        chevrons.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Classes = { "rChev" },
            Data = Avalonia.Media.Geometry.Parse("M 1,1 L 5,5 L 9,1"),
            [!Visual.IsVisibleProperty] = new Binding("ShowChevronDown"),
        });
        label.Children.Add(chevrons);

        var codeAndTitle = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DisplayName"),
            [!TextBlock.FontWeightProperty] = new Binding("Weight"),
            [!TextBlock.FontStyleProperty] = new Binding("Style"),
            [!TextBlock.ForegroundProperty] = new Binding("NameBrush"),
            FontSize = 13.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4, 0, 0, 0),
        };
        label.Children.Add(codeAndTitle);

        // Right column: amount
        var amountBlock = new TextBlock
        {
            Classes = { "rTd", "num" },
            [!TextBlock.TextProperty] = new Binding("AmountText"),
            [!TextBlock.FontWeightProperty] = new Binding("Weight"),
            [!TextBlock.FontStyleProperty] = new Binding("Style"),
            [!TextBlock.ForegroundProperty] = new Binding("AmountBrush"),
        };
        // The amount's Auto column keeps its full width, so only the title in the star column gets
        // trimmed with an ellipsis.
        Grid.SetColumn(amountBlock, 1);

        grid.Children.Add(label);
        grid.Children.Add(amountBlock);

        return border;
    }

    private static StackPanel BuildRowsPanel()
    {
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
    }
}

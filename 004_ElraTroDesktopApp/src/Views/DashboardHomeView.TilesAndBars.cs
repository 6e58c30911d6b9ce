/*
 * Builds in code the panel and item templates for two item lists on the dashboard: a grid of
 * clickable summary tiles, and a single row of paired bar columns with a month label under each.
 * The four static templates are created once and shared. Each time a data template is applied, it
 * calls BuildTile or BuildBar, which builds a new control tree whose bindings read from the item
 * set as its DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

public partial class DashboardHomeView
{
    /// <summary>
    /// With Columns fixed at 6 and Rows unset, UniformGrid works out the row count from the item
    /// count, so 13 tiles fill three rows of 6, 6 and 1.
    /// </summary>
    internal static ITemplate<Panel?> TilePanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 6 });

    /// <summary>
    /// Both lambda parameters are ignored, so the item type is bound only by the property names
    /// used in BuildTile.
    /// </summary>
    internal static IDataTemplate TileTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildTile());

    /// <summary>
    /// Rows fixed at 1 keeps every bar in one row, and each bar gets an equal share of the width.
    /// </summary>
    internal static ITemplate<Panel?> BarPanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });

    internal static IDataTemplate BarTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildBar());

    private static Control BuildTile()
    {
        var tile = new Button();
        tile.Classes.Add("tile");
        // Only the right and bottom margins are set, so tiles in the last column and the last row
        // still carry the 12-pixel gap.
        tile.Margin = new Thickness(0, 0, 12, 12);
        tile.Padding = new Thickness(14, 10, 14, 10);
        tile.HorizontalAlignment = HorizontalAlignment.Stretch;
        tile.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The command lives on the view model behind the ItemsControl, not on the tile's item, so
        // the binding climbs to that ancestor; the item's ReportKey is then passed as the parameter.
        tile.Bind(Button.CommandProperty, new Binding("DataContext.OpenReportCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        tile.Bind(Button.CommandParameterProperty, new Binding("ReportKey"));

        var caption = new TextBlock();
        caption.Bind(TextBlock.TextProperty, new Binding("Title"));
        caption.Classes.Add("caption");

        var figure = new TextBlock();
        figure.Bind(TextBlock.TextProperty, new Binding("Value"));
        figure.Classes.Add("figure");
        // The "warn" class is on while IsWarning is true, so a style can change the figure without
        // touching this code.
        figure.BindClass("warn", new Binding("IsWarning"), null!);
        figure.FontSize = 18;
        figure.TextTrimming = TextTrimming.CharacterEllipsis;

        var detail = new TextBlock();
        detail.Bind(TextBlock.TextProperty, new Binding("Note"));
        detail.Classes.Add("caption");
        detail.TextTrimming = TextTrimming.CharacterEllipsis;

        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(caption);
        content.Children.Add(figure);
        content.Children.Add(detail);
        tile.Content = content;

        return tile;
    }

    private static Control BuildBar()
    {
        // Row 0 is a fixed 150 pixels for the bars and row 1 sizes to the label. The transparent
        // background makes the whole cell respond to the pointer, so the tooltip also shows over
        // the empty space above short bars.
        var bar = new Grid
        {
            RowDefinitions = new RowDefinitions("150,Auto"),
            Background = Brushes.Transparent
        };
        bar.Bind(ToolTip.TipProperty, new Binding("Tip"));

        var bars = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom
        };

        var primary = new Border { Width = 11 };
        // Heights are in pixels with bottom alignment, so both bars rise from a shared baseline,
        // and a value of 75 fills half of the 150-pixel row.
        primary.Bind(Layoutable.HeightProperty, new Binding("SalesHeight"));
        primary.CornerRadius = new CornerRadius(2, 2, 0, 0);
        // Binding to the resource observable, rather than reading the brush once, keeps the colour
        // in step if the BrandBlue resource is replaced.
        primary.Bind(Border.BackgroundProperty, primary.GetResourceObservable("BrandBlue"));
        primary.VerticalAlignment = VerticalAlignment.Bottom;
        bars.Children.Add(primary);

        var secondary = new Border { Width = 11 };
        secondary.Bind(Layoutable.HeightProperty, new Binding("PurchaseHeight"));
        secondary.CornerRadius = new CornerRadius(2, 2, 0, 0);
        secondary.Bind(Border.BackgroundProperty, secondary.GetResourceObservable("BrandTeal"));
        secondary.VerticalAlignment = VerticalAlignment.Bottom;
        bars.Children.Add(secondary);

        bar.Children.Add(bars);

        var label = new TextBlock();
        Grid.SetRow(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("Month"));
        label.Classes.Add("caption");
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.Margin = new Thickness(0, 4, 0, 0);
        bar.Children.Add(label);

        return bar;
    }
}

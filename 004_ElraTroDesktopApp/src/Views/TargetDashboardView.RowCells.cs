/*
 * Builds in code the visual for one row of the target dashboard: a Border wrapping a
 * fifteen-column Grid whose cells are bound by property path to the row's data context. The static
 * helpers create a right-aligned TextBlock, place it in a column, bind its text and add it to the
 * grid, and WeightedCell also binds its font weight to RowFontWeight. Colors arrive as strings and
 * go through UiConverters.StringToBrush. Column 8 stacks the forecast value over an optional note,
 * and the last column holds a rounded badge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;
public partial class TargetDashboardView : UserControl {
    static void Size(TextBlock tb)       => tb.FontSize = 10.5;
    static void AsBold(TextBlock tb)     => tb.FontWeight = FontWeight.Bold;

    /// <summary>
    /// Shared by the name column and every Cell; the forecast stack uses its own margin with
    /// vertical padding.
    /// </summary>
    static readonly Thickness CellMargin = new(8, 0, 8, 0);

    /// <summary>
    /// A null format or converter applies none, so the bound value is shown as is.
    /// </summary>
    static Binding PathOf(string path, string? format = null, IValueConverter? converter = null) =>
        new(path) { StringFormat = format, Converter = converter };

    /// <summary>
    /// Grid.SetColumn only has an effect when the panel is a Grid. The TextBlock is returned so
    /// callers can add bindings or styling.
    /// </summary>
    static TextBlock Cell(Panel grid, int column, string path, string? format = null) {
        var tb = new TextBlock {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = CellMargin
        };
        Grid.SetColumn(tb, column);
        tb.Bind(TextBlock.TextProperty, PathOf(path, format));
        grid.Children.Add(tb);
        return tb;
    }

    /// <summary>
    /// Lets the row data switch emphasis for all the numeric cells at once through RowFontWeight.
    /// </summary>
    static TextBlock WeightedCell(Panel grid, int column, string path, string? format = null) {
        var tb = Cell(grid, column, path, format);
        tb.Bind(TextBlock.FontWeightProperty, PathOf("RowFontWeight"));
        return tb;
    }

    /// <summary>
    /// An instance method because FindResource looks up the brushes through this view's resources.
    /// </summary>
    Control BuildTargetRow() {
        var row = new Border {
            BorderBrush = this.FindResource("SurfaceSunken") as IBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 0, 4, 0),
            MinHeight = 34
        };
        row.Bind(Border.BackgroundProperty, PathOf("RowBackground", converter: UiConverters.StringToBrush));

        // The weights sum to 15.7, so the name column gets 2/15.7, about 12.7% of the width, and
        // each 0.9* column about 5.7%.
        var grid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("2*,0.9*,0.9*,0.9*,0.9*,0.9*,0.9*,1.2*,1.2*,1.1*,0.9*,1*,0.9*,1*,1*")
        };
        row.Child = grid;

        var name = new TextBlock {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = CellMargin
        };
        Grid.SetColumn(name, 0);
        name.Bind(TextBlock.TextProperty, PathOf("Name"));
        grid.Children.Add(name);

        // Quantities use N0 (no decimals) and values N2, e.g. 1234.56 shows as 1,234.56 in an
        // en-US culture.
        WeightedCell(grid, 1, "TargetQuantity", "{0:N0}");
        WeightedCell(grid, 2, "AchievedQuantity", "{0:N0}");
        WeightedCell(grid, 3, "RemainingQuantity", "{0:N0}");
        WeightedCell(grid, 5, "TargetValue", "{0:N2}");
        // Added after column 5, but the attached column index sets where it appears, not the order
        // of children. Its brand-blue foreground is a fixed local value, not bound.
        var forecastQuantity = WeightedCell(grid, 4, "ForecastQuantity", "{0:N0}");
        forecastQuantity.Foreground = this.FindResource("BrandBlue") as IBrush;
        WeightedCell(grid, 6, "AchievedValue", "{0:N2}");
        WeightedCell(grid, 7, "RemainingValue", "{0:N2}");

        var forecastStack = new StackPanel {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 2, 8, 2)
        };
        Grid.SetColumn(forecastStack, 8);
        var forecastValue = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        forecastValue.Bind(TextBlock.TextProperty, PathOf("ForecastValue", "{0:N2}"));
        forecastValue.Bind(TextBlock.FontWeightProperty, PathOf("RowFontWeight"));
        forecastStack.Children.Add(forecastValue);
        var forecastNote = new TextBlock {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Size(forecastNote);
        forecastNote.Bind(TextBlock.TextProperty, PathOf("ForecastNote"));
        forecastNote.Bind(TextBlock.ForegroundProperty, PathOf("ForecastNoteColor", converter: UiConverters.StringToBrush));
        // With a null or empty note the stack collapses to just the value.
        forecastNote.Bind(Visual.IsVisibleProperty, PathOf("ForecastNote", converter: StringConverters.IsNotNullOrEmpty));
        forecastStack.Children.Add(forecastNote);
        grid.Children.Add(forecastStack);

        // Uses Cell rather than WeightedCell, so it is always bold instead of following
        // RowFontWeight. Achievement and trend share AchievementColor.
        var achievement = Cell(grid, 9, "AchievementPercent", "{0:N2}");
        achievement.Bind(TextBlock.ForegroundProperty, PathOf("AchievementColor", converter: UiConverters.StringToBrush));
        AsBold(achievement);

        var trend = Cell(grid, 10, "AchievementTrend");
        trend.Bind(TextBlock.ForegroundProperty, PathOf("AchievementColor", converter: UiConverters.StringToBrush));
        AsBold(trend);

        WeightedCell(grid, 11, "DailyRequired", "{0:N2}");
        WeightedCell(grid, 12, "DailyAverage", "{0:N2}");

        var status = WeightedCell(grid, 13, "StatusText");
        status.Bind(TextBlock.ForegroundProperty, PathOf("StatusColor", converter: UiConverters.StringToBrush));
        // Long status text wraps inside its column and stays right-aligned.
        status.TextWrapping = TextWrapping.Wrap;
        status.TextAlignment = TextAlignment.Right;

        // Centered in column 14 with a minimum width, so short badge texts still get a pill of the
        // same size.
        var badge = new Border {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 58
        };
        Grid.SetColumn(badge, 14);
        badge.Bind(Border.BackgroundProperty, PathOf("BadgeBackground", converter: UiConverters.StringToBrush));
        var badgeText = new TextBlock {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        AsBold(badgeText);
        badgeText.Bind(TextBlock.TextProperty, PathOf("BadgeText"));
        badgeText.Bind(TextBlock.ForegroundProperty, PathOf("BadgeForeground", converter: UiConverters.StringToBrush));
        badge.Child = badgeText;
        grid.Children.Add(badge);

        return row;
    }
}

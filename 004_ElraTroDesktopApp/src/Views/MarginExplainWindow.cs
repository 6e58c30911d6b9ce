/*
 * Opens a read-only window that explains an item's margin over a date range, then fills it once
 * the data arrives. ShowAsync shows the window with a placeholder line, awaits
 * MarginCostingApi.ExplainAsync, and hands the result to Fill or the exception message to
 * ShowError. Both methods clear and rebuild the single _body stack inside a scroll viewer. Fill
 * builds its cards and tables from small static helpers, and every colour goes through Brush: it
 * uses an application resource when one exists and a fixed hex fallback otherwise.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// "Where does this margin come from?" - the same sales priced at each costing
/// method, plus the line-by-line pricing behind the current one. The body is a
/// stack of white cards on the window's Paper background.
/// Read-only.
/// </summary>
public sealed class MarginExplainWindow : Window
{
    /// <summary>
    /// en-IN gives Indian digit grouping, so 1234567.5 formats through Money as "₹12,34,567.50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo India = System.Globalization.CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// _body holds all content below the close button, and every state change rebuilds it from
    /// scratch.
    /// </summary>
    private readonly StackPanel _body;

    private static string Money(decimal v) => "₹" + v.ToString("#,##0.00", India);

    /// <summary>
    /// Up to three decimals are shown and trailing zeros are dropped, so 2.500 prints as "2.5" and
    /// 12 as "12".
    /// </summary>
    private static string Qty(decimal v) => v.ToString("#,##0.###", India);

    public static async Task ShowAsync(HttpClient http, Guid companyId, Guid stockItemId, string itemName,
        DateOnly from, DateOnly to)
    {
        // The window is built and shown before the fetch, so the user sees "Working it out..."
        // while the request runs.
        var window = new MarginExplainWindow(itemName);
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // ShowDialog's task is not awaited: the dialog is modal over the desktop main window, yet
        // the fetch below still starts at once. Without a classic desktop lifetime, the window
        // opens modeless instead.
        if (owner is not null) window.ShowDialog(owner);
        else window.Show();

        try
        {
            // A reversed range is put in order, so from 31-Mar and to 01-Mar asks for 01-Mar to
            // 31-Mar.
            var info = await MarginCostingApi.ExplainAsync(http, companyId, stockItemId,
                from <= to ? from : to, from <= to ? to : from);
            window.Fill(info);
        }
        catch (Exception ex)
        {
            // Any exception from the call or from building the view ends as an error note in place
            // of the content.
            window.ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Private, so instances come only from ShowAsync, which pairs construction with loading.
    /// </summary>
    private MarginExplainWindow(string itemName)
    {
        _body = new StackPanel { Margin = new Thickness(18, 14), Spacing = 10 };
        Title = "Where does this margin come from?" + (string.IsNullOrWhiteSpace(itemName) ? string.Empty : " - " + itemName);
        Width = 1000;
        Height = 680;
        MinWidth = 640;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("Paper", "#F4F6F9");

        var close = new Button { Content = "Close   Esc", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(18, 0, 18, 14) };
        close.Classes.Add("ghost");
        close.Click += (_, _) => Close();
        // Escape closes the window like the button does; marking the event handled stops it from
        // routing further.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        };

        _body.Children.Add(new TextBlock { Text = "Working it out...", Foreground = Brush("InkSoft", "#46566E") });

        var root = new DockPanel();
        // The button is docked to the bottom and added first, so the scroll viewer, as the last
        // child, fills the remaining space.
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        // With horizontal scrolling disabled, the body is held to the window width, so wrapped
        // text and star-width columns shrink rather than overflow.
        root.Children.Add(new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        Content = root;
    }

    private void ShowError(string message)
    {
        // Removes the placeholder, or whatever was shown before.
        _body.Children.Clear();
        _body.Children.Add(Note("Could not work it out: " + message, "#FDECEC", "#B42318"));
    }

    private void Fill(MarginExplainInfo d)
    {
        // Clearing first means a repeat call replaces the content rather than adding to it.
        _body.Children.Clear();

        // ---- "why" strip: which method, why, and what the item costs to make if it is made ----
        _body.Children.Add(new TextBlock
        {
            Text = $"{d.ItemName}  ·  {d.FromDate:dd-MMM-yyyy} to {d.ToDate:dd-MMM-yyyy}",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("Ink", "#0F1E36")
        });

        var whyParts = $"Cost method: {d.Costing.MethodName}. {d.Costing.MethodDescription}";
        // Manufactured items get a second line in the same note, with the production cost name
        // lower-cased to read mid-sentence.
        if (d.IsManufactured)
            whyParts += $"\nThis item is manufactured - {d.Costing.ProductionCostName.ToLowerInvariant()}. {d.Costing.ProductionCostDescription}";
        _body.Children.Add(Note(whyParts, "#EAF4FE", "#0B4A8B"));

        // ---- headline numbers as a row of chips ----
        var head = new WrapPanel();
        // TrimEnd drops the trailing space when the unit symbol is empty, so "Sold: 5 " becomes
        // "Sold: 5".
        head.Children.Add(Chip(("Sold: " + Qty(d.QuantitySold) + " " + d.UnitSymbol).TrimEnd(), null));
        head.Children.Add(Chip("Sales value: " + Money(d.SalesValue), null));
        head.Children.Add(Chip("Cost: " + Money(d.Cost), null));
        // A zero margin counts as a gain and gets the green border; only a negative margin turns
        // it red.
        head.Children.Add(Chip(
            $"Margin: {Money(d.GrossProfit)} ({d.GrossProfitPercent:0.0}%)",
            d.GrossProfit >= 0 ? "#1E7B3A" : "#B42318"));
        _body.Children.Add(head);

        // master rates - shown for comparison, labelled as not part of this screen
        var shows = $"Item master rates (for comparison only): purchase {Money(d.MasterPurchaseRate)}, sales {Money(d.MasterSalesRate)}.";
        // The hypothetical margin at the master rate is only stated when something was sold and a
        // positive purchase rate exists.
        if (d.QuantitySold > 0 && d.MasterPurchaseRate > 0)
        {
            shows += $" At the master purchase rate the margin would be {Money(d.MasterRateMargin)} ({d.MasterRateMarginPercent:0.0}%).";
        }
        _body.Children.Add(new TextBlock { Text = shows, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brush("InkSoft", "#46566E") });

        if (d.Sales.Count == 0)
        {
            _body.Children.Add(Note("No sales of this item in this period.", "#F1F5F9", "#46566E"));
        }
        else
        {
            // ---- the pricing - one row per line, lines it draws from stacked under it ----
            var grid = Table("Date,Bill,Qty,Sales value,Cost,Margin,Cost came from", "90,110,70,110,110,120,*", 2, 3, 4, 5);
            // Each sale becomes one row; its last cell stacks the sources its cost was drawn from,
            // each with an optional smaller note.
            foreach (var s in d.Sales)
            {
                var from = new StackPanel { Spacing = 3 };
                foreach (var src in s.Sources)
                {
                    // Sources with a positive quantity read like "3 @ ₹120.00 - " followed by the
                    // label; the rest show only the label.
                    from.Children.Add(new TextBlock { Text = (src.Quantity > 0 ? Qty(src.Quantity) + " @ " + Money(src.Rate) + " - " : string.Empty) + src.Label, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
                    if (!string.IsNullOrWhiteSpace(src.Note))
                        from.Children.Add(new TextBlock { Text = src.Note, FontSize = 11.5, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brush("InkMuted", "#64748B") });
                }

                // The seven cells match the seven columns; credit notes get "sales return" on a
                // second line under the bill number.
                AddRow(grid,
                    Cell(s.VoucherDate.ToString("dd-MMM-yyyy")),
                    Cell(s.VoucherNumber + (s.Category == "CreditNote" ? "\nsales return" : string.Empty)),
                    Cell(Qty(s.Quantity), right: true),
                    Cell(Money(s.SalesValue), right: true),
                    Cell(Money(s.Cost), right: true),
                    Cell($"{Money(s.GrossProfit)}\n{s.GrossProfitPercent:0.0}%",
                        right: true, color: s.GrossProfit >= 0 ? "#1E7B3A" : "#B42318"),
                    from);
            }
            _body.Children.Add(Framed(grid));
        }

        // ---- the same sales under every rule, the way the costing choice moves the margin ----
        _body.Children.Add(new TextBlock { Text = "The same sales under every method (nothing is changed)", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        // Columns 1 to 3, the amounts, are right-aligned in the header to line up with the
        // right-aligned value cells.
        var methods = Table("Method,Cost,Margin,Margin %", "*,140,140,100", 1, 2, 3);
        foreach (var m in d.Methods)
        {
            // Every cell of the method in use is bold, so the whole row stands out.
            AddRow(methods,
                Cell(m.Name + (m.IsCurrent ? "   (in use)" : string.Empty), bold: m.IsCurrent),
                Cell(Money(m.Cost), right: true, bold: m.IsCurrent),
                Cell(Money(m.GrossProfit), right: true, bold: m.IsCurrent),
                Cell($"{m.GrossProfitPercent:0.0}%", right: true, bold: m.IsCurrent));
        }
        _body.Children.Add(Framed(methods));
    }

    // ----------------- presentation helpers: white cards on the window's paper background -----------------

    /// <summary>A grid with one header row; the listed columns are right-aligned.</summary>
    private static Grid Table(string headers, string widths, params int[] rightAligned)
    {
        // The header takes row 0, so data rows added by AddRow start at row 1.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(widths) };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var heads = headers.Split(',');
        for (var i = 0; i < heads.Length; i++)
        {
            var cell = new TextBlock
            {
                Text = heads[i],
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                Foreground = Brush("InkSoft", "#46566E"),
                Margin = new Thickness(8, 6),
                TextAlignment = rightAligned.Contains(i) ? TextAlignment.Right : TextAlignment.Left
            };
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }

    private static void AddRow(Grid grid, params Control[] cells)
    {
        // The current row count is the index of the new row: after the header alone it is 1.
        var r = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // The divider shares the row and spans every column to draw a top rule; it is added before
        // the cells so they draw over it.
        var divider = new Border { BorderBrush = Brush("Line", "#E2E8F0"), BorderThickness = new Thickness(0, 1, 0, 0) };
        Grid.SetRow(divider, r);
        Grid.SetColumnSpan(divider, grid.ColumnDefinitions.Count);
        grid.Children.Add(divider);
        // Cells past the column count are dropped, and fewer cells leave the trailing columns
        // empty.
        for (var c = 0; c < cells.Length && c < grid.ColumnDefinitions.Count; c++)
        {
            // Each cell's margin is overwritten to the table's standard padding.
            cells[c].Margin = new Thickness(8, 5);
            Grid.SetRow(cells[c], r);
            Grid.SetColumn(cells[c], c);
            grid.Children.Add(cells[c]);
        }
    }

    private static TextBlock Cell(string text, bool right = false, string color = null, bool bold = false)
        => new()
        {
            Text = text,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
            Foreground = color is null ? Brush("Ink", "#0F1E36") : new SolidColorBrush(Color.Parse(color)),
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal
        };

    private static Border Framed(Control child) => new()
    {
        Background = Brushes.White,
        BorderBrush = Brush("Line", "#E2E8F0"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Child = child
    };

    private static Border Note(string text, string background, string foreground) => new()
    {
        Background = new SolidColorBrush(Color.Parse(background)),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(12, 9),
        Child = new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse(foreground)) }
    };

    /// <summary>
    /// A null colour gives a neutral chip with normal text; a colour sets both the border and the
    /// semi-bold text.
    /// </summary>
    private static Border Chip(string text, string color) => new()
    {
        Background = Brushes.White,
        BorderBrush = color is null ? Brush("Line", "#CBD5E1") : new SolidColorBrush(Color.Parse(color)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(10, 4),
        Margin = new Thickness(0, 0, 8, 6),
        Child = new TextBlock { Text = text, FontWeight = color is null ? FontWeight.Normal : FontWeight.SemiBold, Foreground = color is null ? Brush("Ink", "#0F1E36") : new SolidColorBrush(Color.Parse(color)) }
    };

    /// <summary>Looks the brush up in the application resources, falling back to the given colour.</summary>
    private static IBrush Brush(string key, string fallback)
        => Application.Current?.TryGetResource(key, null, out var value) == true && value is IBrush brush
            ? brush
            : new SolidColorBrush(Color.Parse(fallback));
}

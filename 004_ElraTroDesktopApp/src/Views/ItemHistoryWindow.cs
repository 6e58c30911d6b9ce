/*
 * Shows a stock item's history in its own window. ShowAsync builds the window with a loading note,
 * sizes it from the desktop main window, and opens it as a dialog, or as a plain window when there
 * is no main window. It then fetches the item's query data and passes it to Fill. Fill replaces
 * the note with summary chips, an optional cue and history for the chosen party, and two
 * transaction lists side by side. Panel turns each list of StockTransactionLineDto rows into
 * preformatted Row records bound by property name, and Brush looks up themed brushes with hex
 * fallbacks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.Views;

public sealed class ItemHistoryWindow : Window
{
    /// <summary>
    /// Holds the item name, the summary chips and the party cue, stacked 10px apart.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 10 };
    /// <summary>
    /// The three columns are list, 14px gutter, list; Fill puts its two panels in columns 0 and 2
    /// only.
    /// </summary>
    private readonly Grid _lists = new() { ColumnDefinitions = new ColumnDefinitions("*,14,*"), Margin = new Thickness(0, 10, 0, 0) };

    /// <summary>
    /// Private, so windows are made only through ShowAsync, which fills the body after the fetch.
    /// </summary>
    private ItemHistoryWindow(string title)
    {
        Title = title;
        Width = 1180;
        Height = 760;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("Paper", "#F4F6F9");

        var close = new Button { Content = "Back to the bill   Esc", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Classes.Add("primary");
        close.Click += (_, _) => Close();

        var root = new DockPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(close, Dock.Bottom);
        DockPanel.SetDock(_body, Dock.Top);
        root.Children.Add(close);
        root.Children.Add(_body);
        // Added last, so the DockPanel gives the lists whatever space the docked button and body
        // leave.
        root.Children.Add(_lists);
        Content = root;

        // Marking Escape handled keeps the key from travelling further once the window has closed.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
    }

    public static async Task ShowAsync(IElraTroClient client, Guid companyId, Guid stockItemId, string itemName, Guid? partyLedgerId, string? partyName, bool purchaseSide)
    {
        var window = new ItemHistoryWindow($"Item History - {itemName}");
        window._body.Children.Add(new TextBlock { Text = "Loading…", Foreground = Brush("InkMuted", "#6B7A90") });
        var owner = Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime
            ? lifetime.MainWindow
            : null;
        if (owner is not null)
        {
            // The owner's bounds can be zero before layout, so the default 1180x760 is kept in
            // that case.
            var clientBounds = owner.Bounds;
            if (clientBounds.Width > 0 && clientBounds.Height > 0)
            {
                // A container-sized window leaves empty space on wide screens.
                // Tally's item check is broad and tall; use that shape instead.
                window.Width = Math.Max(window.MinWidth, Math.Min(1500, clientBounds.Width * 0.90));
                // Width is capped at 1500 and height is not capped. For a 1920x1040 owner this
                // gives 1500x915.2. For an 800x500 owner the minimums win and give 900x560.
                window.Height = Math.Max(window.MinHeight, clientBounds.Height * 0.88);
            }
        }
        // The dialog is opened before the fetch so the loading note is visible, and the task is
        // awaited only at the end. Without an owner the returned task can finish while the window
        // is still open.
        var shown = owner is null ? Task.CompletedTask : window.ShowDialog(owner);
        if (owner is null) window.Show();

        try
        {
            // partyLedgerId goes to the server as well, which presumably shapes PartyHistory; Fill
            // also needs it to decide whether to show the party cue.
            var data = await client.Inventory.GetItemHistoryAsync(companyId, stockItemId, partyLedgerId);
            window.Fill(data, partyLedgerId, partyName, purchaseSide);
        }
        catch (Exception ex)
        {
            // Both containers are cleared so the loading note does not stay above the error text.
            window._body.Children.Clear();
            window._lists.Children.Clear();
            window._body.Children.Add(new TextBlock { Text = "Could not read the item history: " + ex.Message, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#B42318")) });
        }
        await shown;
    }

    private void Fill(StockItemQueryDto d, Guid? partyLedgerId, string? partyName, bool purchaseSide)
    {
        // The title is reset from the returned name, which may differ from the itemName the caller
        // passed.
        Title = $"Item History - {d.StockItemName}";
        _body.Children.Clear();
        _lists.Children.Clear();

        _body.Children.Add(new TextBlock { Text = d.StockItemName, FontSize = 18, FontWeight = FontWeight.Bold });

        // The stock chip turns red-tinted at zero or negative quantity. TrimEnd drops the trailing
        // space when UnitSymbol is empty.
        _body.Children.Add(new WrapPanel
        {
            Children =
            {
                Chip($"Current stock: {d.CurrentStockQty:0.###} {d.UnitSymbol}".TrimEnd(), d.CurrentStockQty <= 0 ? "#FDECEC" : "#E8F5EC"),
                Chip($"Value: ₹{d.CurrentStockValue:N2}"),
                Chip($"Avg. cost: ₹{d.AverageCost:N2}"),
                Chip($"Avg. sales rate: ₹{d.SalesRate:N2}"),
                Chip(d.IsManufactured ? $"Mfg / material cost: ₹{d.CostRate:N2}" : $"Purchase rate: ₹{d.CostRate:N2}")
            }
        });

        // Visibility is not completion. Tell the operator whether this
        // customer / supplier has already taken this item before, and at what
        // rate. Otherwise price memory lives only in their head.
        if (partyLedgerId is { } pid && pid != Guid.Empty)
        {
            // A null PartyHistory counts as empty. The cue takes the first party row whose voucher
            // number also appears in the recent purchases (purchase side) or recent sales, and
            // otherwise the first party row. So "last" depends on the order the rows arrive in.
            var party = d.PartyHistory ?? [];
            // Prefer a sales invoice for the sales cue; if this party only ever
            // bought it, the most recent purchase is still the useful answer.
            var last = party.Where(r => (purchaseSide ? d.RecentPurchases : d.RecentSales)
                        .Any(x => x.VoucherNumber == r.VoucherNumber))
                    .FirstOrDefault()
                    ?? party.FirstOrDefault();
            // A blank or null party name reads as "this party" in both the cue and the panel
            // title.
            var who = string.IsNullOrWhiteSpace(partyName) ? "this party" : partyName;
            // Green when an earlier invoice was found, neutral grey when the cue says there is
            // none.
            _body.Children.Add(new Border
            {
                Background = new SolidColorBrush(Avalonia.Media.Color.Parse(last is null ? "#EEF2F7" : "#E8F5EC")),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8),
                Child = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeight.SemiBold,
                    Text = last is null
                        ? $"No earlier invoice of this item with {who}."
                        : $"Last {(purchaseSide ? "bought from" : "billed to")} {who}: ₹{last.Rate:N2} on {last.VoucherDate:dd-MMM-yyyy} ({last.VoucherNumber}, qty {last.Quantity:0.###})"
                }
            });

            // The analyse-history digit: this item with this party, dated, so
            // the clerk can judge the rate instead of trusting a single cue.
            if (party.Count > 0)
                _body.Children.Add(Panel($"With {who}", party, 190));
        }

        // Each panel sums its own rows; nothing here merges or filters the two lists.
        var inward = Panel("Inward - purchases & production", d.RecentPurchases);
        var outward = Panel("Outward - sales & consumption", d.RecentSales);
        // The list for the current side goes on the left: inward when purchasing, outward when
        // selling.
        var (left, right) = purchaseSide ? (inward, outward) : (outward, inward);
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 2);
        _lists.Children.Add(left);
        _lists.Children.Add(right);
    }

    /// <summary>
    /// Builds a bordered card: a header with the count, total quantity and total amount, then
    /// either a grid or a placeholder. For example, one row reads "1 entry" and three rows read "3
    /// entries".
    /// </summary>
    private static Control Panel(string title, IReadOnlyList<StockTransactionLineDto> rows, double? maxHeight = null)
    {
        var header = new TextBlock
        {
            Margin = new Thickness(12, 8, 12, 6),
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("InkSoft", "#46566E")
        };
        // Inlines is taken to be non-null on a new TextBlock, hence the null-forgiving operator.
        header.Inlines!.Add(new Run(title));
        header.Inlines.Add(new Run($"   {rows.Count} entr{(rows.Count == 1 ? "y" : "ies")}   ·   qty {rows.Sum(r => r.Quantity):0.###}   ·   ₹{rows.Sum(r => r.Amount):N2}")
        {
            Foreground = Brush("InkMuted", "#6B7A90"),
            FontWeight = FontWeight.Normal
        });

        // The grid's GridId keeps only the title's letters and digits. "Inward - purchases &
        // production" becomes "ItemHistory_Inwardpurchasesproduction", and the party panel's id
        // changes with the party name.
        Control grid;
        // An empty list shows "None yet." instead of an empty grid, so the header still shows 0
        // entries.
        if (rows.Count == 0)
        {
            grid = new TextBlock
            {
                Margin = new Thickness(12, 4, 12, 12),
                Text = "None yet.",
                Foreground = Brush("InkMuted", "#6B7A90")
            };
        }
        else
        {
            // The ledger reads like a confirmation sheet, not a spreadsheet:
            // plain columns, no edit affordance, ruled lines.
            var grid_ = new ErpGrid
            {
                GridId = "ItemHistory_" + new string(title.Where(char.IsLetterOrDigit).ToArray()),
                EnableTallyNavigation = false,
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserResizeColumns = true,
                HeadersVisibility = Avalonia.Controls.DataGridHeadersVisibility.Column,
                GridLinesVisibility = Avalonia.Controls.DataGridGridLinesVisibility.Horizontal,
                ItemsSource = rows.Select(r => new Row(
                    r.VoucherDate.ToString("dd-MMM-yyyy"),
                    r.VoucherNumber,
                    r.PartyName ?? "—",
                    r.Quantity.ToString("0.###"),
                    r.Rate.ToString("N2"),
                    r.Amount.ToString("N2"))).ToList()
            };
            // Only the party panel passes a cap (190), which keeps it from pushing the two lists
            // down.
            if (maxHeight is { } cap) grid_.MaxHeight = cap;
            // Each entry gives a header, the Row property to bind, a width and a right-align flag.
            // Party is the only star column and takes the leftover width.
            foreach (var (columnHeader, binding, width, right) in new (string, string, Avalonia.Controls.DataGridLength, bool)[]
            {
                ("Date", "Date", new Avalonia.Controls.DataGridLength(96), false),
                ("Voucher No.", "Voucher", new Avalonia.Controls.DataGridLength(100), false),
                ("Party", "Party", new Avalonia.Controls.DataGridLength(1, Avalonia.Controls.DataGridLengthUnitType.Star), false),
                ("Qty", "Qty", new Avalonia.Controls.DataGridLength(70), true),
                ("Rate", "Rate", new Avalonia.Controls.DataGridLength(90), true),
                ("Amount", "Amount", new Avalonia.Controls.DataGridLength(104), true)
            })
            {
                var c = new Avalonia.Controls.DataGridTextColumn { Header = columnHeader, Binding = new Avalonia.Data.Binding(binding), Width = width };
                // The "num" style class marks the numeric columns so a style sheet can right-align
                // them.
                if (right) c.CellStyleClasses.Add("num");
                grid_.Columns.Add(c);
            }
            // The grid is read-only and its rows are already formatted strings, so sorting works
            // on text, not numbers.
            grid = grid_;
        }

        // The header is docked to the top; the grid or placeholder fills the rest.
        var stack = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        stack.Children.Add(header);
        stack.Children.Add(grid);

        // ClipToBounds keeps the grid inside the 8px rounded corners.
        return new Border
        {
            Background = Brush("Surface", "#FFFFFF"),
            BorderBrush = Brush("Line", "#D8DEE8"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Child = stack
        };
    }

    /// <summary>
    /// The background is parsed from a hex string; only the border colour uses a theme resource.
    /// </summary>
    private static Border Chip(string text, string background = "#FFFFFF") => new()
    {
        Background = new SolidColorBrush(Avalonia.Media.Color.Parse(background)),
        BorderBrush = Brush("Line", "#D8DEE8"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(10, 4),
        Margin = new Thickness(0, 0, 8, 6),
        Child = new TextBlock { Text = text, FontSize = 12 }
    };

    /// <summary>
    /// Looks up the key with no theme variant. If there is no application, no resource, or a
    /// resource that is not a brush, the fallback hex is parsed.
    /// </summary>
    private static IBrush Brush(string key, string fallback) =>
        Avalonia.Application.Current?.TryGetResource(key, null, out var brush) == true && brush is IBrush b
            ? b
            : new SolidColorBrush(Avalonia.Media.Color.Parse(fallback));

    /// <summary>
    /// Every field is preformatted text, and the property names match the binding paths in Panel,
    /// so renaming one breaks its column.
    /// </summary>
    public sealed record Row(string Date, string Voucher, string Party, string Qty, string Rate, string Amount);
}

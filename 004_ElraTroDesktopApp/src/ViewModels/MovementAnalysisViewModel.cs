/*
 * Shows the stock movement analysis for one item, one group, one stock category or, when none is
 * given, whatever slice the report service returns, over a date range, and exports the tab on
 * screen. BeginAsync settles the slice and period and calls LoadAsync. LoadAsync checks the
 * company and dates, fetches the report DTO and hands it to Fill. Fill keeps the DTO for
 * CurrentTable and turns it into display strings in the bound collections. The export commands
 * read the raw values from CurrentTable instead of those strings.
 */
using System.Collections.ObjectModel;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Reports.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The movement analysis for one stock item, group or category over a period.
/// </summary>
public partial class MovementAnalysisViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Last DTO passed to Fill; CurrentTable reads it, and it stays null until the first Fill,
    /// which makes every export report an empty tab.
    /// </summary>
    private MovementAnalysisDto? _data;

    public MovementAnalysisViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    /// <summary>
    /// Raised by Close, which Escape also reaches through HandleKey.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>Open the ledger of the item clicked on the "items" tab.</summary>
    public event Action<Guid>? RequestOpenItem;

    /// <summary>The item this analysis is for, when opened on one item.</summary>
    public Guid? StockItemId { get; private set; }

    /// <summary>The group this analysis is for, when opened on a group; left empty otherwise.</summary>
    public Guid? StockGroupId { get; private set; }

    /// <summary>The stock category this analysis is for, when opened on one; left empty otherwise.</summary>
    public Guid? StockCategoryId { get; private set; }

    /// <summary>
    /// True for every slice except a single item, so a category analysis also counts as a group
    /// here.
    /// </summary>
    public bool IsGroup => StockItemId is null;

    [ObservableProperty] private string _title = "Movement Analysis";
    [ObservableProperty] private string _subtitle = string.Empty;
    [ObservableProperty] private string _classCounts = string.Empty;

    /// <summary>The headline figures: opening, inward, outward, closing and what they cost.</summary>
    public ObservableCollection<MovementFigure> Figures { get; } = new();

    /// <summary>The parties on the inward side.</summary>
    public ObservableCollection<PartyRow> InwardParties { get; } = new();

    /// <summary>
    /// Each of these collections is cleared and rebuilt by Fill through Refill on every load.
    /// </summary>
    public ObservableCollection<PartyRow> OutwardParties { get; } = new();

    public ObservableCollection<TypeRow> VoucherTypes { get; } = new();
    public ObservableCollection<MonthRow> Months { get; } = new();
    public ObservableCollection<ItemRow> Items { get; } = new();

    [ObservableProperty] private DateTimeOffset? _fromDate;
    [ObservableProperty] private DateTimeOffset? _toDate;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _hasData;

    /// <summary>0 = parties, 1 = voucher types, 2 = months, 3 = items.</summary>
    [ObservableProperty] private int _selectedTab;

    [ObservableProperty] private string? _statusMessage;

    /// <summary>
    /// Set by Fill as "Total", the quantity and "₹" with the value, for example "Total  12 kg   ₹
    /// 1,500.00" when the slice has one unit.
    /// </summary>
    [ObservableProperty] private string _inwardTotal = string.Empty;
    [ObservableProperty] private string _outwardTotal = string.Empty;

    /// <summary>
    /// Returns the stored company id whether it was saved as a Guid or as text. Guid.Empty means
    /// neither form was readable, and LoadAsync stops on it.
    /// </summary>
    private Guid GetCompanyId()
    {
        var stored = _settings.Get<Guid?>("ActiveCompanyId", null);
        if (stored is { } id) return id;
        return Guid.TryParse(_settings.Get<string>("ActiveCompanyId", null), out var parsed) ? parsed : Guid.Empty;
    }

    /// <summary>Reopen this analysis at a new period, keeping the slice it was opened on.</summary>
    public Task BeginAsync(DateTimeOffset from, DateTimeOffset to,
        Guid? stockItemId, Guid? stockGroupId, Guid? stockCategoryId = null)
    {
        // Only one slice survives, with item over group over category, and Guid.Empty counts as
        // absent. For example, item Guid.Empty and group G give a group analysis with no category.
        StockItemId = stockItemId is { } id && id != Guid.Empty ? id : null;
        StockGroupId = StockItemId is null && stockGroupId is { } gid && gid != Guid.Empty ? gid : null;
        StockCategoryId = StockItemId is not null || StockGroupId is not null ? null
            : stockCategoryId is { } cid && cid != Guid.Empty ? cid : null;
        // IsGroup is computed, so its change has to be announced by hand.
        OnPropertyChanged(nameof(IsGroup));
        // Writes the backing fields directly, so the generated FromDate and ToDate setters and
        // their change hooks do not run. Both notifications are then raised explicitly.
        _fromDate = from;
        _toDate = to;
        OnPropertyChanged(nameof(FromDate));
        OnPropertyChanged(nameof(ToDate));
        return LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        var company = GetCompanyId();
        // ErrorMessage is only cleared once all three checks pass, so a failed check keeps any
        // earlier message next to the new one.
        if (company == Guid.Empty) { ErrorMessage = "No company is open."; return; }

        if (FromDate is not { } from || ToDate is not { } to) { ErrorMessage = "Choose the From and To dates."; return; }
        // Only the calendar dates are compared, so From 5 Mar 10:00 with To 5 Mar 09:00 passes.
        if (from.Date > to.Date) { ErrorMessage = "The From date is after the To date."; return; }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Times of day are dropped, and the slice ids go out exactly as BeginAsync left them,
            // with at most one of them set by that method.
            var data = await _client.Reports.GetMovementAnalysisAsync(company, DateOnly.FromDateTime(from.Date), DateOnly.FromDateTime(to.Date), StockItemId, StockGroupId, default, StockCategoryId);
            Fill(data);
        }
        catch (Exception ex)
        {
            // The load error replaces the grid contents only in the message; the previous data
            // stays in the collections.
            ErrorMessage = "Could not read the movement analysis: " + ErpApi.Friendly(ex);
        }
        finally
        {
            // Runs after both a successful Fill and a failure, so the busy state cannot stick.
            IsLoading = false;
        }
    }

    /// <summary>
    /// The unit symbol is used only when every item shares one unit. Otherwise QtyOf turns every
    /// combined quantity into "-", because quantities in different units cannot be added.
    /// </summary>
    public void Fill(MovementAnalysisDto data)
    {
        _data = data;
        var summary = data.Summary;
        var unit = data.SameUnit ? data.UnitSymbol : null;
        string QtyOf(decimal v) => data.SameUnit ? Qty(v, unit) : "-";

        Title = $"Movement Analysis — {data.ScopeName}";
        Subtitle = $"{data.FromDate:dd-MMM-yyyy} to {data.ToDate:dd-MMM-yyyy}"
            + (IsGroup ? $"  ·  {summary.ItemCount} item{(summary.ItemCount == 1 ? "" : "s")}" : string.Empty)
            + (data.SameUnit ? string.Empty : "  ·  mixed units: quantities are not added up");
        ClassCounts = IsGroup
            ? $"Fast {summary.FastItems}  ·  Medium {summary.MediumItems}  ·  Slow {summary.SlowItems}  ·  Non-moving {summary.NonMovingItems}"
            : string.Empty;

        // An empty slice still fills every collection, so the figures show "-" rather than stale
        // values. Its message survives because LoadAsync cleared ErrorMessage before the call.
        HasData = summary.ItemCount > 0;
        if (!HasData) ErrorMessage = "No stock movement for " + data.ScopeName + " in this period.";

        Figures.Clear();
        Figures.Add(new MovementFigure("Opening", Money(summary.OpeningValue), QtyOf(summary.OpeningQty)));
        Figures.Add(new MovementFigure("Inward", Money(summary.InwardValue), QtyOf(summary.InwardQty)));
        Figures.Add(new MovementFigure("Outward", Money(summary.OutwardValue), QtyOf(summary.OutwardQty)));
        Figures.Add(new MovementFigure("Closing", Money(summary.ClosingValue), QtyOf(summary.ClosingQty)));
        Figures.Add(new MovementFigure("Cost of goods out", Money(summary.CostOfOutward), string.Empty));
        // The percentage is left blank when outward value is zero, because a percent of no sales
        // has no meaning.
        Figures.Add(new MovementFigure("Gross profit", Money(summary.GrossProfit),
            summary.OutwardValue == 0 ? string.Empty : $"{summary.GrossProfitPercent:N2}% of sales"));
        // TurnoverRatio is nullable. A null ratio shows "-", and a value of 2.5 shows "2.50×".
        Figures.Add(new MovementFigure("Turnover / Days of stock",
            summary.TurnoverRatio is { } turnover ? $"{turnover:N2}×" : "-",
            Days(summary.StockDays)));
        Figures.Add(new MovementFigure("Last receipt / issue", Date(summary.LastInwardDate),
            Date(summary.LastOutwardDate)));

        // Both sides share the Party formatter, so the unit rule for quantities is the same on the
        // inward and outward lists.
        Refill(InwardParties, data.InwardByParty.Select(p => Party(p, unit, data.SameUnit)));
        Refill(OutwardParties, data.OutwardByParty.Select(p => Party(p, unit, data.SameUnit)));
        InwardTotal = "Total  " + QtyOf(summary.InwardQty) + "   ₹ " + Money(summary.InwardValue);
        OutwardTotal = "Total  " + QtyOf(summary.OutwardQty) + "   ₹ " + Money(summary.OutwardValue);

        Refill(VoucherTypes, data.ByVoucherType.Select(t => new TypeRow(
            t.VoucherTypeName,
            t.IsInward ? "Inward" : "Outward",
            t.IsInward,
            t.VoucherCount == 0 ? "-" : t.VoucherCount.ToString("N0"),
            QtyOf(t.Quantity),
            data.SameUnit ? Money(t.EffectiveRate) : "-",
            Money(t.Value))));

        Refill(Months, data.ByMonth.Select(m => new MonthRow(
            m.Label, QtyOf(m.InwardQty), Money(m.InwardValue),
            QtyOf(m.OutwardQty), Money(m.OutwardValue),
            QtyOf(m.ClosingQty), Money(m.ClosingValue), Money(m.GrossProfit))));

        // Item rows format each quantity with the item's own unit, so they show even when the
        // slice mixes units.
        Refill(Items, data.Items.Select(i => new ItemRow(
            i.StockItemId, i.ItemName,
            Qty(i.ClosingQty, i.UnitSymbol),
            Qty(i.OutwardQty, i.UnitSymbol),
            Money(i.OutwardValue),
            i.OutwardValue == 0 ? "-" : $"{i.ProfitPercent:N2}%",
            i.TurnoverRatio is { } ratio ? $"{ratio:N2}×" : "-",
            Days(i.StockDays),
            Since(i.DaysSinceLastOutward),
            i.MovementClass ?? "-")));

        // A single-item analysis has no items tab, so a selection of tab 3 falls back to the
        // parties tab.
        if (!IsGroup && SelectedTab > 2) SelectedTab = 0;
    }

    /// <summary>
    /// Zero vouchers and a zero share show "-". Rates and value go through Money, which also turns
    /// zero into "-".
    /// </summary>
    private static PartyRow Party(MovementByPartyDto p, string? unit, bool sameUnit) => new(
        p.PartyName, p.IsInternal,
        p.VoucherCount == 0 ? "-" : p.VoucherCount.ToString("N0"),
        sameUnit ? Qty(p.Quantity, unit) : "-",
        Money(p.BasicRate), Money(p.EffectiveRate), Money(p.Value),
        p.SharePercent == 0 ? "-" : $"{p.SharePercent:N1}%");

    private static void Refill<T>(ObservableCollection<T> target, IEnumerable<T> rows)
    {
        target.Clear();
        foreach (var r in rows) target.Add(r);
    }

    /// <summary>
    /// Zero shows as "-" rather than "0.00", so empty cells stand out. Other values get two
    /// decimals and group separators for the current culture.
    /// </summary>
    public static string Money(decimal v) => v == 0 ? "-" : v.ToString("N2");

    /// <summary>
    /// Keeps up to three decimals without trailing zeros. For example, 1234.5 with "kg" gives
    /// "1,234.5 kg" in an English culture, and zero gives "-".
    /// </summary>
    public static string Qty(decimal v, string? unit)
        => v == 0 ? "-" : $"{v:#,##0.###}{(string.IsNullOrEmpty(unit) ? "" : " " + unit)}";

    public static string Date(DateOnly? d) => d is { } x ? x.ToString("dd-MMM-yyyy") : "-";

    /// <summary>
    /// Rounds half away from zero before choosing the plural, so 0.5 gives "1 day" and 2.5 gives "3
    /// days".
    /// </summary>
    public static string Days(decimal? d) =>
        d is { } x ? $"{Math.Round(x, MidpointRounding.AwayFromZero):N0} day{(Math.Round(x, MidpointRounding.AwayFromZero) == 1 ? "" : "s")}" : "-";

    /// <summary>
    /// A zero or negative count reads "today", and a null count means no outward movement at all.
    /// </summary>
    public static string Since(int? days) => days switch
    {
        null => "never",
        <= 0 => "today",
        1 => "1 day ago",
        _ => $"{days:N0} days ago",
    };

    /// <summary>
    /// Heading, columns and rows of the tab on screen.
    ///
    /// The cells hold raw values, so a CSV or an Excel sheet can sort and sum them.
    /// A mixed-unit slice leaves the quantity cells empty instead.
    /// </summary>
    public (string Title, string[] Headers, List<object?[]> Rows) CurrentTable()
    {
        // Nothing has been loaded yet, so an empty table is returned; SaveAsync then reports
        // nothing to export.
        if (_data is null)
            return ("Analysis", [], new List<object?[]>());

        var data = _data;
        // For mixed units the quantity cells become null, matching the "-" on screen but leaving
        // them empty in files.
        object? Q(decimal v) => data.SameUnit ? v : null;

        switch (SelectedTab)
        {
            case 1:
                return ("Voucher types",
                    ["Voucher Type", "Direction", "Vouchers", "Quantity", "Eff. Rate", "Value"],
                    data.ByVoucherType.Select(t => new object?[]
                    {
                        t.VoucherTypeName, t.IsInward ? "Inward" : "Outward", t.VoucherCount,
                        Q(t.Quantity), t.EffectiveRate, t.Value,
                    }).ToList());
            case 2:
                return ("Month-wise",
                    ["Month", "Inward Qty", "Inward Value", "Outward Qty", "Outward Value", "Closing Qty",
                        "Closing Value", "Gross Profit"],
                    data.ByMonth.Select(m => new object?[]
                    {
                        m.Label, Q(m.InwardQty), m.InwardValue, Q(m.OutwardQty), m.OutwardValue,
                        Q(m.ClosingQty), m.ClosingValue, m.GrossProfit,
                    }).ToList());
            // The items tab exports raw quantities for every slice, since the Unit column
            // identifies each one.
            case 3:
                return ("Items",
                    ["Item", "Unit", "Closing Qty", "Outward Qty", "Sales Value", "Profit %", "Turnover", "Days of Stock",
                        "Last Sold", "Class"],
                    data.Items.Select(i => new object?[]
                    {
                        i.ItemName, i.UnitSymbol, i.ClosingQty, i.OutwardQty, i.OutwardValue, i.ProfitPercent,
                        i.TurnoverRatio, i.StockDays,
                        i.LastOutwardDate is { } d ? d.ToString("dd-MMM-yyyy") : null,
                        i.MovementClass,
                    }).ToList());
            // Covers tab 0 and any other value, listing the inward parties first and then the
            // outward ones, each tagged with its side.
            default:
                return ("Party-wise",
                    ["Side", "Particulars", "Vouchers", "Quantity", "Basic Rate", "Eff. Rate", "Value", "Share %"],
                    data.InwardByParty.Select(p => PartyRow("Inward", p))
                        .Concat(data.OutwardByParty.Select(p => PartyRow("Outward", p)))
                        .ToList());
        }

        object?[] PartyRow(string side, MovementByPartyDto p) =>
            [side, p.PartyName, p.VoucherCount, Q(p.Quantity), p.BasicRate, p.EffectiveRate, p.Value, p.SharePercent];
    }

    [RelayCommand]
    public Task ExportCsvAsync() => SaveAsync(ReportFiles.Kind.Csv);

    [RelayCommand]
    public Task ExportExcelAsync() => SaveAsync(ReportFiles.Kind.Excel);

    [RelayCommand]
    public Task PrintAsync() => SaveAsync(ReportFiles.Kind.Print);

    /// <summary>
    /// Exports the table of the tab on screen under the analysis title, with its headline figures
    /// passed as label and value pairs.
    /// </summary>
    private async Task SaveAsync(ReportFiles.Kind kind)
    {
        var (title, headers, rows) = CurrentTable();
        // An empty tab is reported in StatusMessage and never reaches ReportFiles.
        if (rows.Count == 0) { StatusMessage = "Nothing to export on this tab."; return; }

        try
        {
            var done = await ReportFiles.SaveAsync(kind, Title + " - " + title, Subtitle, headers, rows,
                Figures.Select(f => (f.Label, f.Value)).ToList(), null);
            // A null result from ReportFiles.SaveAsync is shown as nothing exported; otherwise the
            // returned value is shown as the saved location.
            StatusMessage = done == null ? "Nothing to export." : $"Saved to {done}";
        }
        catch (Exception ex)
        {
            // Export failures show the raw exception message, unlike load failures.
            ErrorMessage = "Not exported: " + ex.Message;
        }
    }

    /// <summary>
    /// Open the ledger of the item clicked on the "items" tab.
    ///
    /// A row without an item has nothing to open.
    /// </summary>
    public void OpenItem(ItemRow? row)
    {
        // Item rows built from an empty id are ignored, so no ledger is requested for them.
        if (row is null || row.StockItemId == Guid.Empty) return;
        RequestOpenItem?.Invoke(row.StockItemId);
    }

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();

    /// <summary>
    /// Only Escape and F5 are handled, and other keys return false so they can be handled
    /// elsewhere; inTextInput is not consulted.
    /// </summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        if (key == Key.Escape) { Close(); return true; }
        // F5 reruns LoadAsync with the current slice and dates, including any dates the user has
        // edited.
        if (key == Key.F5) { LoadAsync(); return true; }
        return false;
    }

    /// <summary>One party on the inward or outward side of the analysis.</summary>
    public sealed record PartyRow(string Name, bool IsInternal, string Vouchers, string Qty, string BasicRate,
        string EffRate, string Value, string Share);

    /// <summary>One row of the voucher-type breakdown.</summary>
    public sealed record TypeRow(string Name, string Direction, bool IsInward, string Vouchers, string Qty,
        string EffRate, string Value);

    /// <summary>One month on the month-wise tab.</summary>
    public sealed record MonthRow(string Label, string InQty, string InValue, string OutQty, string OutValue,
        string CloseQty, string CloseValue, string Profit);

    /// <summary>One row of the items tab.</summary>
    public sealed record ItemRow(Guid StockItemId, string Name, string ClosingQty, string OutwardQty, string SalesValue,
        string ProfitPercent, string Turnover, string StockDays, string LastSold, string Class);
}

/*
 * Builds a Trading and Profit and Loss table for the open company by fetching one server-side
 * Profit and Loss statement per column, in parallel, plus the account groups and the Group Cost
 * ledger set. Columns are either each month plus a Total, or the period alone, or a comparison
 * period followed by the period. TradingPlStatement.Build turns these into rows. Property-change
 * hooks save view choices to settings and then either re-render from cached results or start a new
 * load. A ticket counter discards the results of superseded loads, and a suspend flag batches
 * several property changes into one load. Render rebuilds the on-screen heads and lines with
 * colour and variance highlighting, while export and print rebuild the rows with every group open.
 */
using System.Collections.ObjectModel;
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Reports;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.Reports.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The Trading Account, as shown in Tally: Particulars on the left, one column for the
/// period (or one per month, with a Total column).
///
/// Figures come from the same Profit and Loss statement the GP/NP Report uses, month by
/// month, so a month's Gross Profit here is the figure of exactly that month's Profit
/// and Loss report. Group Cost is taken out of Indirect Expenses and shown as its own
/// PL head.
/// </summary>
public partial class TradingPlViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly IReportExportService _exportService;
    /// <summary>
    /// Incremented by every load that gets past validation. A load commits its results, its error
    /// and the IsLoading reset only while its ticket is still the latest, so a slow older request
    /// cannot overwrite a newer one.
    /// </summary>
    private int _ticket;
    /// <summary>
    /// While true, the property-change hooks still raise their dependent notifications but skip
    /// saving settings and reloading. InitializeAsync and SetPreset set it so that a batch of
    /// assignments ends in a single load.
    /// </summary>
    private bool _suspend;

    /// <summary>
    /// Widths of the Particulars column, a value column, and the trailing Total column
    /// that appears only for a monthly statement.
    /// </summary>
    public const double NameWidth = 340, ValueWidth = 128, TotalWidth = 140;

    /// <summary>
    /// A monthly statement is a column per month, so a long range is cut off rather than
    /// letting the table run off the screen. Beyond this the Total column still covers the
    /// whole period, and the note says so.
    /// </summary>
    private const int MaxMonths = 24;

    /// <summary>
    /// Only stores the dependencies; nothing is fetched until InitializeAsync or LoadAsync runs.
    /// </summary>
    public TradingPlViewModel(IElraTroClient client, ISettingsStore settings, IReportExportService exportService)
    {
        _client = client;
        _settings = settings;
        _exportService = exportService;
    }

    /// <summary>Opens one ledger's vouchers in the period: the host asks the drill-down to load.</summary>
    public event Action<Guid, string, DateOnly, DateOnly>? RequestDrillDown;
    /// <summary>Opens the Stock Summary for the statement's period.</summary>
    public event Action<DateOnly, DateOnly>? RequestOpenStockSummary;
    /// <summary>
    /// Raised by Close, which Escape also reaches through HandleKey.
    /// </summary>
    public event Action? RequestClose;

    [ObservableProperty] private DateOnly _fromDate;
    [ObservableProperty] private DateOnly _toDate;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string? _noteMessage;
    [ObservableProperty] private bool _hasData;

    /// <summary>
    /// A change also refreshes IsMonthlyChoice, ShowCompareChoice and HighlightLegend in
    /// OnIsMonthlyChanged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsVerticalChoice))]
    private bool _isMonthly;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCondensedChoice))]
    private bool _isDetailed;

    [ObservableProperty] private bool _isHighlight;
    /// <summary>
    /// The fallback used both when restoring settings and when ThresholdChoice cannot parse its
    /// text.
    /// </summary>
    [ObservableProperty] private int _highlightThreshold = 20;
    [ObservableProperty] private bool _compareLastYear;

    /// <summary>
    /// The condensed summary above the statement - Gross Profit, Net Profit and Sales.
    /// </summary>
    [ObservableProperty] private decimal _grossProfit;
    [ObservableProperty] private decimal _netProfit;
    [ObservableProperty] private decimal _sales;

    /// <summary>
    /// Each entry uses the same format as the ThresholdChoice getter, so it round-trips: "10% or
    /// more" parses back to 10 from the text before the '%'.
    /// </summary>
    public IReadOnlyList<string> ThresholdChoices { get; } =
        TradingPlVariance.Thresholds.Select(t => $"{t}% or more").ToList();

    public IReadOnlyList<string> CompareChoices { get; } = new[] { "Previous period", "Same period last year" };

    public string ThresholdChoice
    {
        get => $"{HighlightThreshold}% or more";
        set
        {
            // Example: "10% or more" splits to "10", giving 10, while null or unparsable text
            // gives 20. Either number is taken only if it appears in Thresholds; otherwise
            // HighlightThreshold stays as it was.
            var number = int.TryParse(value?.Split('%')[0], out var n) ? n : 20;
            if (TradingPlVariance.Thresholds.Contains(number))
            {
                HighlightThreshold = number;
            }
        }
    }

    public string CompareChoice
    {
        // The two labels map onto CompareLastYear; any string other than the second label means
        // the previous period.
        get => CompareLastYear ? CompareChoices[1] : CompareChoices[0];
        set => CompareLastYear = value == CompareChoices[1];
    }

    /// <summary>
    /// The choice matters only in the single-period view, because in the monthly view each month is
    /// compared with the month before.
    /// </summary>
    public bool ShowCompareChoice => IsHighlight && !IsMonthly;

    public string HighlightLegend => IsHighlight
        ? (IsMonthly ? "Each month against the month before" : $"This period against the {(CompareLastYear ? "same period last year" : "previous period")}")
          + $" - a change of {HighlightThreshold}% or more (and over 0.1% of sales). Hover a coloured figure for the change."
        : string.Empty;

    /// <summary>
    /// Each of these radio-style pairs acts only on a true assignment. Setting one to false does
    /// nothing, because the partner's true assignment already flips the underlying flag.
    /// </summary>
    public bool IsVerticalChoice { get => !IsMonthly; set { if (value) IsMonthly = false; } }
    public bool IsMonthlyChoice { get => IsMonthly; set { if (value) IsMonthly = true; } }
    public bool IsCondensedChoice { get => !IsDetailed; set { if (value) IsDetailed = false; } }
    public bool IsDetailedChoice { get => IsDetailed; set { if (value) IsDetailed = true; } }

    public ObservableCollection<TradingPlColumnHead> Heads { get; } = new();
    public ObservableCollection<TradingPlLineItem> Lines { get; } = new();

    /// <summary>
    /// Column definitions in display order. The last entry is always the whole FromDate to ToDate
    /// range, labelled Total, This period or Amount. _figures and _dtos are index-aligned with it.
    /// </summary>
    private List<(DateOnly From, DateOnly To, string Label)> _periods = new();
    private List<PlFigures> _figures = new();
    private List<ProfitAndLossDto> _dtos = new();
    private IReadOnlyCollection<AccountGroupDto> _groups = Array.Empty<AccountGroupDto>();
    /// <summary>
    /// Manual expand or collapse choices keyed by group or head id. Where a key has no entry,
    /// IsGroupOpen falls back to the Detailed default.
    /// </summary>
    private readonly Dictionary<Guid, bool> _groupState = new();
    private IReadOnlyCollection<Guid> _groupCost = Array.Empty<Guid>();

    public string ReportTitle => "Trading PL";
    /// <summary>
    /// Read on every access, so the heading, print and export pick up whatever company name the
    /// settings hold at that moment.
    /// </summary>
    public string CompanyName => _settings.Get<string>("ActiveCompanyName") ?? string.Empty;
    public string PeriodText => $"{CompanyName} · {Fmt.Date(FromDate)} to {Fmt.Date(ToDate)}";

    public double TableWidth =>
        NameWidth + Heads.Sum(h => h.Width) + 16;

    public string GrossProfitText => Signed(GrossProfit);
    public string NetProfitText => Signed(NetProfit);
    public string SalesText => Fmt.AmtZero(Sales);

    public IBrush GrossProfitBrush => GrossProfit < 0 ? ReportInk.Loss : ReportInk.Profit;
    public IBrush NetProfitBrush => NetProfit < 0 ? ReportInk.Loss : ReportInk.Profit;

    /// <summary>
    /// Both margins divide by Sales, which is DirectIncomeTotal of the whole-period statement.
    /// </summary>
    public string GrossMarginText => Fmt.Pct(FinancialFigures.MarginPercent(GrossProfit, Sales));
    public string NetMarginText => Fmt.Pct(FinancialFigures.MarginPercent(NetProfit, Sales));

    /// <summary>
    /// Namespaces the saved settings; for example, Key("Monthly") becomes
    /// "Reports.TradingPl.Monthly".
    /// </summary>
    private string Key(string name) => "Reports.TradingPl." + name;

    /// <summary>
    /// Restores the saved choices with _suspend set, so neither the option hooks nor the date hooks
    /// save or load anything. It then ends with exactly one load.
    /// </summary>
    public async Task InitializeAsync(DateOnly? from = null, DateOnly? to = null)
    {
        _suspend = true;
        IsMonthly = _settings.Get<bool?>(Key("Monthly")) ?? false;
        IsDetailed = _settings.Get<bool?>(Key("Detailed")) ?? false;
        IsHighlight = _settings.Get<bool?>(Key("Highlight")) ?? false;
        var threshold = _settings.Get<int?>(Key("HighlightThreshold")) ?? 20;
        // A stored threshold that is no longer one of the offered Thresholds falls back to 20.
        HighlightThreshold = TradingPlVariance.Thresholds.Contains(threshold) ? threshold : 20;
        CompareLastYear = _settings.Get<bool?>(Key("CompareLastYear")) ?? false;

        // The this-financial-year preset is applied first, so a missing or reversed pair of caller
        // dates still leaves a valid range in place.
        SetPresetCore("ThisFY");
        if (from is { } f && to is { } t && f <= t)
        {
            FromDate = f;
            ToDate = t;
        }

        _suspend = false;
        await LoadAsync();
    }

    /// <summary>
    /// Each date change refreshes PeriodText and reloads unless suspended. Setting both dates
    /// outside a suspension therefore starts two loads, and the ticket keeps only the second.
    /// </summary>
    partial void OnFromDateChanged(DateOnly value) => ReloadSoon();

    partial void OnToDateChanged(DateOnly value) => ReloadSoon();

    /// <summary>
    /// Switching between vertical and monthly changes the set of columns, so it needs a server load
    /// rather than just a render.
    /// </summary>
    partial void OnIsMonthlyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsMonthlyChoice));
        OnPropertyChanged(nameof(ShowCompareChoice));
        OnPropertyChanged(nameof(HighlightLegend));
        if (_suspend)
        {
            return;
        }

        _settings.Set(Key("Monthly"), value);
        _ = LoadAsync();
    }

    /// <summary>
    /// Detailed only changes which groups start open; the figures are unchanged, so Render is
    /// enough. Clearing _groupState drops manual expansions so that the new default applies to
    /// every group.
    /// </summary>
    partial void OnIsDetailedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDetailedChoice));
        if (_suspend)
        {
            return;
        }

        _settings.Set(Key("Detailed"), value);
        _groupState.Clear();
        Render();
    }

    /// <summary>
    /// In the monthly view the months are already side by side, so only colouring changes. In the
    /// single-period view, turning highlighting on or off adds or removes the comparison column,
    /// which needs a load.
    /// </summary>
    partial void OnIsHighlightChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCompareChoice));
        OnPropertyChanged(nameof(HighlightLegend));
        if (_suspend)
        {
            return;
        }

        _settings.Set(Key("Highlight"), value);
        if (IsMonthly)
        {
            Render();
            return;
        }

        _ = LoadAsync();
    }

    /// <summary>
    /// The threshold only affects colouring of figures already fetched, so a render suffices.
    /// </summary>
    partial void OnHighlightThresholdChanged(int value)
    {
        OnPropertyChanged(nameof(HighlightLegend));
        OnPropertyChanged(nameof(ThresholdChoice));
        if (_suspend)
        {
            return;
        }

        _settings.Set(Key("HighlightThreshold"), value);
        Render();
    }

    /// <summary>
    /// A different comparison period is fetched only while it is on screen. Otherwise the choice is
    /// just saved for later.
    /// </summary>
    partial void OnCompareLastYearChanged(bool value)
    {
        OnPropertyChanged(nameof(CompareChoice));
        OnPropertyChanged(nameof(HighlightLegend));
        if (_suspend)
        {
            return;
        }

        _settings.Set(Key("CompareLastYear"), value);
        if (IsHighlight && !IsMonthly)
        {
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// The generated change hooks keep the derived text, brush and margin properties in step with
    /// the three summary figures.
    /// </summary>
    partial void OnGrossProfitChanged(decimal value)
    {
        OnPropertyChanged(nameof(GrossProfitText));
        OnPropertyChanged(nameof(GrossProfitBrush));
        OnPropertyChanged(nameof(GrossMarginText));
    }

    partial void OnNetProfitChanged(decimal value)
    {
        OnPropertyChanged(nameof(NetProfitText));
        OnPropertyChanged(nameof(NetProfitBrush));
        OnPropertyChanged(nameof(NetMarginText));
    }

    partial void OnSalesChanged(decimal value)
    {
        OnPropertyChanged(nameof(SalesText));
        OnPropertyChanged(nameof(GrossMarginText));
        OnPropertyChanged(nameof(NetMarginText));
    }

    /// <summary>
    /// Refreshes the heading and starts a load straight away without awaiting it. During suspension
    /// only the heading is refreshed.
    /// </summary>
    private void ReloadSoon()
    {
        OnPropertyChanged(nameof(PeriodText));
        if (!_suspend)
        {
            _ = LoadAsync();
        }
    }

    [RelayCommand]
    public void SetPreset(string preset)
    {
        // Suspension stops the FromDate and ToDate assignments from each starting a load,
        // including one on a half-updated range where From may be after To.
        _suspend = true;
        SetPresetCore(preset);
        _suspend = false;
        OnPropertyChanged(nameof(PeriodText));
        _ = LoadAsync();
    }

    private void SetPresetCore(string preset)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The financial year runs from April to March. If today is in February of year Y, then
        // fyStart is Y−1, so ThisFY starts on 1 April of Y−1 and LastFY runs from 1 April of Y−2
        // to 31 March of Y−1.
        var fyStart = today.Month >= 4 ? today.Year : today.Year - 1;

        switch (preset)
        {
            case "ThisMonth":
                FromDate = new DateOnly(today.Year, today.Month, 1);
                ToDate = today;
                break;
            case "LastMonth":
                // Takes the first of the current month back one month. ToDate is the day before
                // the next first, so in March this gives all of February whatever its length.
                var lastMonth = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);
                FromDate = lastMonth;
                ToDate = lastMonth.AddMonths(1).AddDays(-1);
                break;
            case "ThisQuarter":
                // Calendar quarters: in August, month 8 gives ((8−1)/3)*3+1 = 7, so the quarter
                // starts in July.
                var quarterStartMonth = ((today.Month - 1) / 3) * 3 + 1;
                FromDate = new DateOnly(today.Year, quarterStartMonth, 1);
                ToDate = today;
                break;
            case "LastFY":
                FromDate = new DateOnly(fyStart - 1, 4, 1);
                ToDate = new DateOnly(fyStart, 3, 31);
                break;
            // Covers "ThisFY" and any preset string not listed above.
            default:
                FromDate = new DateOnly(fyStart, 4, 1);
                ToDate = today;
                break;
        }
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Validation failures set ErrorMessage and return before the ticket is taken, leaving the
        // previous table, status and IsLoading untouched.
        if (_settings.Get<Guid?>("ActiveCompanyId") is not { } cid || cid == Guid.Empty)
        {
            ErrorMessage = "No company is open. Use File > Switch Company first.";
            return;
        }

        if (FromDate > ToDate)
        {
            ErrorMessage = "The From date is after the To date.";
            return;
        }

        var ticket = ++_ticket;
        IsLoading = true;
        ErrorMessage = null;
        StatusMessage = "Building the Trading PL...";

        try
        {
            // One statement per column, fetched together. The report is a Profit and Loss
            // statement computed server-side, so each period is a plain request; they
            // simply run in parallel, a few at a time.
            var periods = new List<(DateOnly From, DateOnly To, string Label)>();
            string? note = null;

            if (IsMonthly)
            {
                // Months stops at MaxMonths. If the last month returned ends before ToDate, the
                // range was cut short, and the note explains this.
                var months = TradingPlStatement.Months(FromDate, ToDate, MaxMonths);
                periods.AddRange(months.Select(m => (m.From, m.To, TradingPlStatement.MonthHeader(m.From, m.To))));
                if (months.Count > 0 && months[^1].To < ToDate)
                {
                    note = $"Only the first {MaxMonths} months are shown side by side; the Total column covers the whole period.";
                }
            }

            // The comparison period is added before the current one, making it column 0 with the
            // current period last; CompareTo depends on that order.
            if (!IsMonthly && IsHighlight)
            {
                var (fromPrev, toPrev) = TradingPlVariance.ComparisonPeriod(FromDate, ToDate, CompareLastYear);
                periods.Add((fromPrev, toPrev, CompareLastYear ? "Same period last year" : "Previous period"));
            }
            // The whole range always goes last, so dtos[^1] is the statement for the entire period
            // in every mode.
            periods.Add((FromDate, ToDate, IsMonthly ? "Total" : IsHighlight ? "This period" : "Amount (₹)"));

            // The semaphore caps requests in flight at four. Task.WhenAll returns results in the
            // order of periods, so dtos[i] matches periods[i]. Any failed request makes WhenAll
            // throw into the outer catch, and nothing is committed.
            using var gate = new SemaphoreSlim(4);
            var dtos = (await Task.WhenAll(periods.Select(async p =>
            {
                await gate.WaitAsync();
                try
                {
                    return await _client.Reports.GetProfitAndLossAsync(cid, p.From, p.To);
                }
                finally
                {
                    gate.Release();
                }
            }))).ToList();

            IReadOnlyCollection<AccountGroupDto> groups;
            // If the groups cannot be fetched, the last loaded list is reused (empty on a first
            // load) rather than failing the whole report.
            try
            {
                groups = await _client.AccountGroups.GetAllAsync(cid);
            }
            catch
            {
                groups = _groups;
            }

            // Group Cost membership comes from the server: an empty selection is not
            // configured, never "everything".
            IReadOnlyCollection<Guid> groupCost;
            string? groupCostNote = null;
            try
            {
                var cost = await _client.Reports.GetTradingPlGroupCostAsync(cid);
                // Stored as a set for membership lookups by Build.
                groupCost = cost.LedgerIds.ToHashSet();
                if (!cost.IsConfigured)
                {
                    groupCostNote = "Group Cost is blank until you choose its account groups or ledgers in Settings > GP PL Head Mapping (Group Cost).";
                }
            }
            catch
            {
                groupCost = Array.Empty<Guid>();
                groupCostNote = "Group Cost could not be read from the server, so those ledgers are shown inside Indirect Expenses.";
            }

            // Checked after every await and before any state is written, so a superseded load
            // leaves no trace.
            if (ticket != _ticket)
            {
                return;
            }

            // These cached results feed Render, Activate, ExpandAll and the export and print rows
            // without another server call.
            _periods = periods;
            _dtos = dtos;
            _figures = dtos.Select(ToFigures).ToList();
            _groups = groups;
            _groupCost = groupCost;

            // The summary figures always describe the whole period, never a single month or the
            // comparison period.
            var current = dtos[^1];
            GrossProfit = current.GrossProfit;
            NetProfit = current.NetProfit;
            Sales = current.DirectIncomeTotal;

            // A monthly statement re-values the opening and closing stock at each
            // boundary, so the months' Net Profit does not sum to the whole period's.
            // That is stated here rather than hidden: the Total column is exact.
            if (IsMonthly && periods.Count > 1)
            {
                // Sums every column except the last (Total). Example: months of 100 and 120
                // against a Total of 215 differ by 5, which is at least 0.01, so the note is shown
                // unless the truncation note already took its place.
                var monthSum = dtos.Take(dtos.Count - 1).Sum(d => d.NetProfit);
                if (note == null && Math.Abs(monthSum - current.NetProfit) >= 0.01m)
                {
                    note = $"The months add up to ₹{Fmt.AmtZero(monthSum)} of Net Profit against ₹{Fmt.AmtZero(current.NetProfit)} for the whole period: "
                        + "each month values its own closing stock. The Total column is exactly the Profit & Loss report for these dates.";
                }
            }

            // Appended after any earlier note rather than replacing it; the Group Cost note, when
            // present, always comes last.
            if (current.StockFromLedger)
            {
                // The honest caveat, shown as a note rather than hidden: without an
                // integrated company the stock rows are the ledger balance, not the
                // inventory valuation.
                note = (note == null ? "" : note + " ")
                    + "Stock-in-Hand is taken from the ledger balance (company not integrated with inventory), as in the Profit & Loss report.";
            }

            if (groupCostNote != null)
            {
                note = note == null ? groupCostNote : note + " " + groupCostNote;
            }

            NoteMessage = note;
            Render();
            StatusMessage = $"Updated at {DateTime.Now:T}";
        }
        catch (Exception ex)
        {
            // An error from a superseded load is dropped so it cannot cover a newer result.
            if (ticket != _ticket)
            {
                return;
            }
            ErrorMessage = ErpApi.Friendly(ex);
            StatusMessage = string.Empty;
        }
        finally
        {
            // Only the latest load clears IsLoading, so the busy state stays while a newer request
            // is still running.
            if (ticket == _ticket)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Flattens one statement to the engine's input. Levels, account groups and which
    /// head an account belongs to all come from the server; nothing is recomputed here.
    /// </summary>
    private static PlFigures ToFigures(ProfitAndLossDto d)
    {
        // Maps server lines to the engine's PlLine records, keeping ledger, group and amount only.
        IReadOnlyList<PlLine> L(IEnumerable<ProfitAndLossLineDto> lines) =>
            lines.Select(l => new PlLine(l.LedgerId, l.LedgerName, l.GroupId, l.Amount)).ToList();

        return new PlFigures(
            d.OpeningStock, d.ClosingStock,
            L(d.DirectIncomes), d.DirectIncomeTotal,
            L(d.DirectExpenses), d.DirectExpenseTotal,
            L(d.IndirectIncomes), d.IndirectIncomeTotal,
            L(d.IndirectExpenses), d.IndirectExpenseTotal,
            d.GrossProfit, d.NetProfit);
    }

    /// <summary>
    /// An explicit user choice wins. Otherwise a group is open only in Detailed mode and at level 1
    /// or above it, so in Condensed mode everything starts collapsed.
    /// </summary>
    private bool IsGroupOpen(Guid groupId, int level)
        => _groupState.TryGetValue(groupId, out var open) ? open : IsDetailed && level <= 1;

    /// <summary>
    /// Rebuilds the screen from cached state without contacting the server. The heads are rebuilt
    /// even when there are no figures, so column widths still follow the current mode.
    /// </summary>
    private void Render()
    {
        Heads.Clear();
        for (var i = 0; i < _periods.Count; i++)
        {
            var (f, t, label) = _periods[i];
            Heads.Add(new TradingPlColumnHead(label, Fmt.Date(f) + " to " + Fmt.Date(t), WidthOf(i)));
        }
        OnPropertyChanged(nameof(TableWidth));

        Lines.Clear();
        if (_figures.Count == 0)
        {
            HasData = false;
            return;
        }

        var infos = _groups.Select(g => new AccountGroupInfo(g.Id, g.Name, g.ParentGroupId));
        foreach (var row in TradingPlStatement.Build(_figures, infos, IsGroupOpen, _groupCost))
        {
            // Each value first gets its base style from Cell; Highlighted then overlays the
            // variance arrow, background and tip where they apply.
            Lines.Add(new TradingPlLineItem(row, row.Values.Select((v, i) => Highlighted(row, Cell(row, v, i), i)).ToList()));
        }

        HasData = true;
    }

    /// <summary>The column a figure is compared against, or <c>null</c> where there is none.</summary>
    private int? CompareTo(int column) => IsHighlight && column > 0 && column < _periods.Count
        ? IsMonthly
            ? (column == _periods.Count - 1 ? null : column - 1)
            : (column == _periods.Count - 1 && _periods.Count == 2 ? 0 : null)
        : null;

    /// <summary>
    /// Uses CompareTo to choose the comparison column. With three months plus a Total, column 2
    /// compares with 1, while column 0 and the Total have none. With a comparison column present,
    /// column 1 compares with column 0.
    /// </summary>
    private TradingPlCell Highlighted(TradingPlRow row, TradingPlCell cell, int column)
    {
        // Leaves the cell as it is when there is no comparison column, when either figure is
        // blank, or when the column has no figures behind it.
        if (CompareTo(column) is not { } other || row.Values[column] is not { } value || row.Values[other] is not { } prior || column >= _figures.Count)
        {
            return cell;
        }

        // Percent rows are compared as a difference in points rather than as a percentage change.
        var asPoints = row.Kind == TradingPlRowKind.Percent;
        // The materiality floor is derived from the sales of the column being judged, not of the
        // whole period.
        var variance = TradingPlVariance.Compare(value, prior,
            TradingPlVariance.HigherIsBetter(row.Key, row.Kind), HighlightThreshold,
            TradingPlVariance.MaterialityFloor(_figures[column].DirectIncomeTotal), asPoints);

        if (variance.Tone == VarianceTone.None)
        {
            return cell;
        }

        // Example: a Diff of 1500 reads "+₹" followed by the formatted 1500. A null Percent, where
        // the prior figure gives no base, reads "from nil".
        var change = asPoints ? $"{(variance.Diff > 0 ? "+" : "")}{variance.Diff:0.00} points" : (variance.Diff > 0 ? "+" : "-") + "₹" + Fmt.AmtZero(Math.Abs(variance.Diff));
        var percent = variance.Percent is { } pct ? $"{(pct > 0 ? "+" : "")}{pct:0.0}%" : "from nil";

        return cell with
        {
            // An arrow so the direction is not carried by colour alone, followed by the
            // figure itself when the cell has no text of its own.
            Text = (variance.Diff > 0 ? "▲ " : "▼ ") + (string.IsNullOrEmpty(cell.Text) ? (asPoints ? Fmt.Pct(value) : Signed(value)) : cell.Text),
            Background = variance.Tone == VarianceTone.Good ? GoodBg : BadBg,
            Tip = $"{(variance.Tone == VarianceTone.Good ? "Better for profit" : "Worse for profit")}: {change} ({percent}) against {_periods[other].Label}",
        };
    }

    /// <summary>
    /// In the monthly view the Total column gets TotalWidth and the months get ValueWidth; in the
    /// single-period view every column is 180 wide.
    /// </summary>
    private double WidthOf(int column) => IsMonthly && column == _periods.Count - 1 ? TotalWidth : IsMonthly ? ValueWidth : 180;

    /// <summary>
    /// Total-type rows and the monthly Total column are semibold, and Product rows are bold.
    /// Percent rows stay normal weight in a muted colour.
    /// </summary>
    private TradingPlCell Cell(TradingPlRow row, decimal? value, int column)
    {
        var total = IsMonthly && column == _periods.Count - 1;
        var weight = row.Kind is TradingPlRowKind.Closing or TradingPlRowKind.Grand or TradingPlRowKind.Product or TradingPlRowKind.Total || total
            ? FontWeight.SemiBold
            : FontWeight.Normal;

        if (row.Kind == TradingPlRowKind.Product)
        {
            weight = FontWeight.Bold;
        }

        // A blank cell still carries its weight, column and width so the grid stays aligned.
        if (value is not { } v)
        {
            return new TradingPlCell(string.Empty, Ink, weight, column, WidthOf(column));
        }

        return row.Kind switch
        {
            TradingPlRowKind.Percent => new TradingPlCell(Fmt.Pct(v), ReportInk.Muted, FontWeight.Normal, column, WidthOf(column)),
            TradingPlRowKind.Product => new TradingPlCell(Signed(v), v < 0 ? ReportInk.Loss : ReportInk.Profit, weight, column, WidthOf(column)),
            TradingPlRowKind.Grand => new TradingPlCell(Signed(v), v < 0 ? ReportInk.Loss : Ink, weight, column, WidthOf(column)),
            TradingPlRowKind.Closing or TradingPlRowKind.Total => new TradingPlCell(Signed(v), v < 0 ? ReportInk.Loss : Ink, weight, column, WidthOf(column)),
            // A period with nothing in it is left blank rather than shown as zero.
            _ => new TradingPlCell(v == 0 ? string.Empty : Signed(v), v < 0 ? ReportInk.Loss : Ink, weight, column, WidthOf(column)),
        };
    }

    /// <summary>
    /// Negative amounts are shown in brackets: −1250 becomes "(" followed by the formatted 1250 and
    /// ")".
    /// </summary>
    private static string Signed(decimal v) => v < 0 ? "(" + Fmt.AmtZero(-v) + ")" : Fmt.AmtZero(v);

    /// <summary>
    /// Opens a column: an account group expands or collapses, everything else opens that
    /// account's vouchers for the period behind the clicked column.
    /// </summary>
    public void Activate(TradingPlLineItem? item, int? column = null)
    {
        // A null item, as from a click on no row, is ignored.
        if (item == null)
        {
            return;
        }

        var row = item.Row;
        // Expandable rows flip their own override and re-render. A group row therefore never opens
        // vouchers, even if it carries a ledger id.
        if (row.CanExpand && row.GroupId is { } gid)
        {
            _groupState[gid] = !row.IsExpanded;
            Render();
            return;
        }

        // A missing or out-of-range column falls back to the screen's whole date range.
        var (from, to) = column is { } c && c >= 0 && c < _periods.Count
            ? (_periods[c].From, _periods[c].To)
            : (FromDate, ToDate);

        // && binds tighter than ||, so this matches every Closing row plus those Leftover rows
        // whose label names stock.
        if (row.Kind == TradingPlRowKind.Closing || row.Kind == TradingPlRowKind.Leftover && IsStockName(row.Label))
        {
            RequestOpenStockSummary?.Invoke(from, to);
            return;
        }

        // Rows without a ledger id, such as totals and percentages, do nothing when activated.
        if (row.LedgerId is { } ledgerId && ledgerId != Guid.Empty)
        {
            RequestDrillDown?.Invoke(ledgerId, row.Label.Trim(), from, to);
        }
    }

    [RelayCommand]
    public void ExpandAll()
    {
        // Sets overrides for every known group and for the fixed heads. These overrides persist
        // across reloads until Detailed is toggled.
        foreach (var group in _groups)
        {
            _groupState[group.Id] = true;
        }

        foreach (var head in TradingPlStatement.HeadIds)
        {
            _groupState[head] = true;
        }

        Render();
    }

    [RelayCommand]
    public void CollapseAll()
    {
        foreach (var group in _groups)
        {
            _groupState[group.Id] = false;
        }

        foreach (var head in TradingPlStatement.HeadIds)
        {
            _groupState[head] = false;
        }

        Render();
    }

    private static bool IsStockName(string name)
    {
        // Case-insensitive substring match: "Closing Stock (Valued)" matches, while a label that
        // only contains the word stock elsewhere matches only if it is exactly "stock".
        var n = name.Trim().ToLowerInvariant();
        return n.Contains("stock in hand") || n.Contains("stock-in-hand")
            || n.Contains("opening stock") || n.Contains("closing stock") || n == "stock";
    }

    // --- Export ---

    private List<(string Name, string[] Cells)> ExportLines()
    {
        // Builds its rows independently of the screen, with every group open, so exports always
        // list all ledgers whatever is collapsed on screen. Ledger and leftover rows are indented
        // by four spaces per level.
        var infos = _groups.Select(g => new AccountGroupInfo(g.Id, g.Name, g.ParentGroupId));
        return TradingPlStatement.Build(_figures, infos, (_, _) => true, _groupCost)
            .Select(r =>
            {
                var indent = r.Kind is TradingPlRowKind.Ledger or TradingPlRowKind.Leftover ? new string(' ', r.Level * 4) : "";
                return (Name: indent + r.Label, Cells: r.Values.Select(v => v == null ? "" : (r.Kind == TradingPlRowKind.Percent ? Fmt.Pct(v.Value) : Signed(v.Value))).ToArray());
            })
            .ToList();
    }

    /// <summary>
    /// "Particulars" followed by each period label, matching the order of Cells in ExportLines.
    /// </summary>
    private string[] ExportHeaders() => new[] { "Particulars" }.Concat(_periods.Select(p => p.Label)).ToArray();

    /// <summary>
    /// Puts the row name before the cell texts to form one export row.
    /// </summary>
    private static object[] ExportCells((string Name, string[] Cells) r) => new object[] { r.Name }.Concat(r.Cells).ToArray();

    /// <summary>
    /// Example: a monthly export for a range gives "trading-pl-monthly_" followed by both dates in
    /// yyyy-MM-dd form.
    /// </summary>
    private string FileStem => $"trading-pl{(IsMonthly ? "-monthly" : "")}_{FromDate:yyyy-MM-dd}_to_{ToDate:yyyy-MM-dd}";

    private static string ExportFolder()
    {
        // Creates the folder under Documents if it is missing; an existing folder is left as it
        // is.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElraTro Exports");
        Directory.CreateDirectory(folder);
        return folder;
    }

    [RelayCommand]
    public async Task ExportCsvAsync()
    {
        // Exports only after a render has produced rows.
        if (!HasData)
        {
            StatusMessage = "Nothing to export yet.";
            return;
        }

        try
        {
            // A time suffix to the second keeps repeated exports from overwriting earlier files.
            var file = Path.Combine(ExportFolder(), $"{FileStem}_{DateTime.Now:HHmmss}.csv");
            var csv = _exportService.GenerateCsv(ExportHeaders(), ExportLines(), ExportCells);
            await _exportService.SaveToFileAsync(file, csv);
            StatusMessage = "Exported to " + file;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Not exported: " + ex.Message;
        }
    }

    [RelayCommand]
    public async Task PrintAsync()
    {
        if (!HasData)
        {
            StatusMessage = "Nothing to print yet.";
            return;
        }

        try
        {
            // Reuses the same formatted texts as the on-screen summary, so print and screen agree.
            var summary = new List<(string, string)>
            {
                ("Sales & Direct Income", "₹" + SalesText),
                ("Gross Profit", $"₹{GrossProfitText} ({GrossMarginText})"),
                ("Net Profit", $"₹{NetProfitText} ({NetMarginText})"),
            };

            var html = _exportService.GenerateHtml(
                IsMonthly ? "Trading PL - Monthly" : "Trading PL",
                CompanyName,
                $"{Fmt.Date(FromDate)} to {Fmt.Date(ToDate)}",
                ExportHeaders(),
                ExportLines(),
                ExportCells,
                summary);

            var file = Path.Combine(ExportFolder(), $"{FileStem}_{DateTime.Now:HHmmss}.html");
            await _exportService.SaveToFileAsync(file, html);
            StatusMessage = "Print view saved to " + file;
            try
            {
                // Opens the saved HTML with the system's default handler; the status already
                // reports the saved path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
            }
            catch
            {
                // The saved file is the artifact.
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Not printed: " + ex.Message;
        }
    }

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();

    /// <summary>
    /// Returns true when the key was handled so the host can stop further processing. F5 counts
    /// only with no modifiers, while Escape closes whatever modifiers are held.
    /// </summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Alt+F1 Detailed / Condensed.
        if (key == Avalonia.Input.Key.F1 && modifiers.HasFlag(KeyModifiers.Alt))
        {
            IsDetailed = !IsDetailed;
            return true;
        }

        if (key == Avalonia.Input.Key.M && modifiers.HasFlag(KeyModifiers.Alt))
        {
            IsMonthly = !IsMonthly;
            return true;
        }

        if (key == Avalonia.Input.Key.F5 && modifiers == KeyModifiers.None)
        {
            _ = LoadAsync();
            return true;
        }

        if (key == Avalonia.Input.Key.Escape)
        {
            Close();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Background brushes that Highlighted uses for cells that changed for better or for worse.
    /// </summary>
    private static readonly IBrush GoodBg = new SolidColorBrush(Color.FromArgb(36, 46, 125, 50));
    private static readonly IBrush BadBg = new SolidColorBrush(Color.FromArgb(33, 211, 47, 47));
    private static readonly IBrush Ink = ReportInk.Text;
}

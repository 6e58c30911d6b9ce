/*
 * Loads a company's monthly sales target plan from a server for a chosen year, month and
 * granularity, and shows its item lines in a grid that can be filtered. It keeps running footer
 * totals for sales value, gross profit and overheads, then posts either the plan or the period's
 * actual expenses back. Changing year, month or granularity starts a reload, and a version counter
 * throws away responses that a newer load has overtaken. The company id comes from settings;
 * without one, loading shows an error and both saves do nothing. Each load rewires PropertyChanged
 * subscriptions so that edits to lines and overheads recalculate the totals.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.AddOns.Targets.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class TargetSetupViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    /// <summary>
    /// Raised by Close with no arguments; it has no effect when nothing is subscribed.
    /// </summary>
    public event Action? RequestClose;

    public event Action? RequestOpenDashboard;

    public TargetSetupViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
        // The backing fields are set directly, so no change handler runs and the constructor
        // starts no load.
        _year = DateTime.Today.Year;
        _selectedMonth = Months[DateTime.Today.Month - 1];
    }

    /// <summary>
    /// A missing setting becomes Guid.Empty, which LoadAsync, SaveAsync and SaveActualsAsync all
    /// treat as no company selected.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
    private HttpClient Http => _client.HttpClient;
    /// <summary>
    /// Falls back to the current month when the selection is cleared, so every request carries a
    /// month from 1 to 12.
    /// </summary>
    private ChoiceItem<int> MonthChoice => SelectedMonth ?? Months[DateTime.Today.Month - 1];
    /// <summary>
    /// Defaults to 1, the item group wise choice, when nothing is selected.
    /// </summary>
    private int Granularity => SelectedGranularity?.Value ?? 1;

    /// <summary>
    /// For current year Y this lists Y-2 through Y+2.
    /// </summary>
    public IReadOnlyList<int> Years { get; } = Enumerable.Range(DateTime.Today.Year - 2, 5).ToList();
    /// <summary>
    /// The fixed year only supplies a date to format; "MMMM" gives the month name in the current
    /// culture.
    /// </summary>
    public IReadOnlyList<ChoiceItem<int>> Months { get; } = Enumerable.Range(1, 12)
        .Select(m => new ChoiceItem<int>(m, new DateTime(2000, m, 1).ToString("MMMM"))).ToList();
    public IReadOnlyList<ChoiceItem<int>> Granularities { get; } =
        [new ChoiceItem<int>(1, "Item group wise"), new ChoiceItem<int>(2, "Item wise")];

    /// <summary>
    /// Holds every loaded line, while Lines holds only those that Filter lets through; the totals
    /// are summed over this full list.
    /// </summary>
    private readonly List<TargetLine> _allLines = [];
    /// <summary>
    /// Each LoadAsync increments this, and a load whose captured number no longer matches drops its
    /// result.
    /// </summary>
    private int _loadVersion;
    public ObservableCollection<TargetLine> Lines { get; } = [];

    // ---- header controls -------------------------------------------------

    [ObservableProperty] private int _year;
    [ObservableProperty] private ChoiceItem<int>? _selectedMonth;
    [ObservableProperty] private ChoiceItem<int>? _selectedGranularity;
    [ObservableProperty] private bool _showOnlyActive;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    // ---- overheads -- expected and actual --------------------------------

    [ObservableProperty] private decimal _labourCost;
    [ObservableProperty] private decimal _electricityCost;
    [ObservableProperty] private decimal _otherExpenses;
    [ObservableProperty] private decimal _groupExpenses;
    [ObservableProperty] private decimal? _actualLabour;

    [ObservableProperty] private decimal? _actualElectricity;
    /// <summary>
    /// Not bound to the screen; it is kept from the last load only to send back in SaveAsync.
    /// </summary>
    private Guid? _electricityLedgerId;
    [ObservableProperty] private decimal? _actualOther;
    [ObservableProperty] private decimal? _actualGroup;
    [ObservableProperty] private string? _electricityLedgerName;

    // Any number of customer-defined overheads, each its own name and expected amount.
    public ObservableCollection<OverheadLine> Overheads { get; } = [];

    // ---- footer ----------------------------------------------------------

    [ObservableProperty] private decimal _totalSalesValue;
    [ObservableProperty] private decimal _totalGp;
    [ObservableProperty] private decimal _totalOverheads;
    [ObservableProperty] private decimal _expectedNetProfit;

    [ObservableProperty] private OverheadLine? _selectedOverhead;

    /// <summary>Sets the period without triggering a reload per field, then loads once.</summary>
    public async Task InitializeAsync(int? year = null, int? month = null)
    {
        // Setting fields and raising PropertyChanged by hand skips the On...Changed handlers, so
        // the three settings lead to one load at the end instead of three.
        _selectedGranularity = Granularities[0];
        OnPropertyChanged(nameof(SelectedGranularity));

        // Years of 2000 or earlier and months outside 1 to 12 are ignored, leaving the current
        // values in place.
        if (year is { } y && y > 2000)
        {
            _year = y;
            OnPropertyChanged(nameof(Year));
        }

        if (month is { } m && m >= 1 && m <= 12)
        {
            _selectedMonth = Months[m - 1];
            OnPropertyChanged(nameof(SelectedMonth));
        }

        await LoadAsync();
    }

    /// <summary>
    /// The load is fire-and-forget; overlapping loads are resolved by _loadVersion.
    /// </summary>
    partial void OnYearChanged(int value) => _ = LoadAsync();

    partial void OnSelectedMonthChanged(ChoiceItem<int>? value)
    {
        // A cleared month does not reload.
        if (value is not null) _ = LoadAsync();
    }

    partial void OnSelectedGranularityChanged(ChoiceItem<int>? value) => _ = LoadAsync();

    /// <summary>
    /// Filtering works on the lines already held, so no request is made.
    /// </summary>
    partial void OnShowOnlyActiveChanged(bool value) => Filter();

    partial void OnLabourCostChanged(decimal value) => Totals();

    partial void OnElectricityCostChanged(decimal value) => Totals();

    partial void OnOtherExpensesChanged(decimal value) => Totals();

    partial void OnGroupExpensesChanged(decimal value) => Totals();

    /// <summary>Fetches this company's target setup from the server and lays it out in the grid.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Select a company first (Companies > Companies).";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        // Captured before the await and checked after it, and again in catch and finally, so only
        // the newest load updates lines, errors and the loading flag.
        var version = ++_loadVersion;
        try
        {
            var setup = await ErpApi.GetAsync<MonthlyTargetSetupDto>(Http,
                $"api/v1/targets/setup?companyId={CompanyId}&year={Year}&month={MonthChoice.Value}&granularity={Granularity}");
            if (version != _loadVersion) return;

            // Old lines are unhooked before being dropped so that they stop calling Totals.
            foreach (var old in _allLines) old.PropertyChanged -= OnLineChanged;
            _allLines.Clear();

            foreach (var item in setup.Items)
            {
                var line = new TargetLine
                {
                    Id = item.Id,
                    Name = item.ItemCategoryName,
                    StockItemId = item.StockItemId,
                    StockItemGroupId = item.StockItemGroupId,
                    LastYearQty = item.History?.LastYearSalesQty ?? 0,
                    LastYearRate = item.History?.LastYearAvgRate ?? 0,
                    LastMonthQty = item.History?.LastMonthSalesQty ?? 0,
                    LastMonthRate = item.History?.LastMonthAvgRate ?? 0,
                    PresentCostRate = item.PresentCostRate,
                };
                // A GP% of zero from the server is replaced with 25. The subscription below is
                // added after all these assignments, so filling a line does not call Totals once
                // per property.
                line.GpPercent = item.ExpectedGpPercent == 0 ? 25 : item.ExpectedGpPercent;
                line.CostRate = item.AvgCostRate;
                line.SellingPrice = item.AvgSellingPrice;
                line.TargetQty = item.TargetSalesQuantity;
                line.ProductionQty = item.TargetProductionQuantity;
                line.SalesValue = item.ExpectedSalesValue;
                line.GpAmount = item.ExpectedGpAmount;
                line.PropertyChanged += OnLineChanged;
                _allLines.Add(line);
            }

            // These setters run the generated change handlers, which call Totals; the explicit
            // Totals call below runs once more after the actual figures and custom overheads are
            // in place.
            LabourCost = setup.ExpectedLabourCost;
            ElectricityCost = setup.ExpectedElectricityCost;
            OtherExpenses = setup.ExpectedOtherExpenses;
            GroupExpenses = setup.ExpectedGroupExpenses;

            ActualLabour = setup.ActualLabourCost;
            ActualElectricity = setup.ActualElectricityCost;
            ActualOther = setup.ActualOtherExpenses;
            ActualGroup = setup.ActualGroupExpenses;
            ElectricityLedgerName = setup.ElectricityLedgerName;
            _electricityLedgerId = setup.ElectricityLedgerId;

            Overheads.Clear();
            // A null dictionary is treated as having no custom overheads.
            foreach (var kv in setup.CustomOverheads ?? new Dictionary<string, decimal>())
            {
                var overhead = new OverheadLine { Name = kv.Key, Amount = kv.Value };
                // A change to either the name or the amount recalculates the totals.
                overhead.PropertyChanged += (_, _) => Totals();
                Overheads.Add(overhead);
            }

            // Filter must run after _allLines is rebuilt, because Lines is filled from it.
            Filter();
            Totals();

            // Says what the screen is showing: a plan already saved, or a blank one built
            // from last year/last month and average rates, still waiting to be saved.
            StatusMessage = setup.Id is null
                ? $"No target saved yet for {MonthChoice.Label} {Year} - last year / last month figures are shown to help you set one."
                : $"Loaded the saved target for {MonthChoice.Label} {Year}.";
        }
        catch (Exception ex) { if (version == _loadVersion) ErrorMessage = ErpApi.Friendly(ex); }
        finally { if (version == _loadVersion) IsLoading = false; }
    }

    private void OnLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two line properties feed the footer; other edits on a line leave the totals
        // alone.
        if (e.PropertyName is nameof(TargetLine.SalesValue) or nameof(TargetLine.GpAmount)) Totals();
    }

    private void Filter()
    {
        Lines.Clear();
        // With ShowOnlyActive off every line shows; with it on, only lines whose HasTarget is
        // true.
        foreach (var line in _allLines.Where(l => !ShowOnlyActive || l.HasTarget)) Lines.Add(line);
    }

    private void Totals()
    {
        TotalSalesValue = _allLines.Sum(l => l.SalesValue);
        TotalGp = _allLines.Sum(l => l.GpAmount);
        // For example, labour 1000, electricity 500, other 200, group 300 and one custom overhead
        // of 400 give 2400, and a TotalGp of 3000 then gives a net profit of 600.
        TotalOverheads = LabourCost + ElectricityCost + OtherExpenses + GroupExpenses + Overheads.Sum(o => o.Amount);
        ExpectedNetProfit = TotalGp - TotalOverheads;
    }

    [RelayCommand]
    public void AddOverhead()
    {
        // Starts with a non-blank name so that SaveAsync does not drop it.
        var overhead = new OverheadLine { Name = "New overhead" };
        overhead.PropertyChanged += (_, _) => Totals();
        Overheads.Add(overhead);
        SelectedOverhead = overhead;
    }

    [RelayCommand]
    public void RemoveOverhead()
    {
        // Totals runs even when nothing was selected.
        if (SelectedOverhead is { } o) Overheads.Remove(o);
        Totals();
    }

    /// <summary>Saves the target for this period.</summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        if (CompanyId == Guid.Empty) return;

        // Only the first offending line is reported. The GP% bounds are inclusive, so -100 and 100
        // both pass.
        var bad = _allLines.FirstOrDefault(l => l.TargetQty < 0 || l.SellingPrice < 0 || l.CostRate < 0
            || l.ProductionQty < 0 || l.GpPercent < -100 || l.GpPercent > 100);
        if (bad is not null)
        {
            ErrorMessage = $"Check the figures for {bad.Name}: quantities and rates cannot be negative and GP% must be between -100 and 100.";
            return;
        }
        // Custom overhead amounts are not checked here.
        if (LabourCost < 0 || ElectricityCost < 0 || OtherExpenses < 0 || GroupExpenses < 0)
        {
            ErrorMessage = "Overheads cannot be negative.";
            return;
        }

        // Any number of customer-defined overheads, each its own name and amount.
        var custom = Overheads
            .Where(o => !string.IsNullOrWhiteSpace(o.Name))
            .GroupBy(o => o.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(o => o.Amount));

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Only lines with a target are sent, and the same custom overheads go both as an
            // object and as a JSON string.
            await ErpApi.PostAsync(Http, "api/v1/targets/setup", new
            {
                companyId = CompanyId,
                year = Year,
                month = MonthChoice.Value,
                granularity = Granularity,
                expectedLabourCost = LabourCost,
                expectedElectricityCost = ElectricityCost,
                expectedOtherExpenses = OtherExpenses,
                expectedGroupExpenses = GroupExpenses,
                customOverheads = custom,
                customOverheadsJson = JsonSerializer.Serialize(custom),
                electricityLedgerId = _electricityLedgerId,
                items = _allLines.Where(l => l.HasTarget).Select(l => new
                {
                    itemCategoryName = l.Name,
                    targetSalesQuantity = l.TargetQty,
                    avgSellingPrice = l.SellingPrice,
                    avgCostRate = l.CostRate,
                    expectedGpPercent = l.GpPercent,
                    targetProductionQuantity = l.ProductionQty,
                    stockItemId = l.StockItemId,
                    stockItemGroupId = l.StockItemGroupId,
                }).ToList(),
            });

            StatusMessage = $"Target for {MonthChoice.Label} {Year} saved.";
            // Reloads so the screen shows what the server stored; that load sets its own status
            // message and loading flag.
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    /// <summary>Records what actually happened this period.</summary>
    [RelayCommand]
    public async Task SaveActualsAsync()
    {
        if (CompanyId == Guid.Empty) return;

        // A null actual compares as false here, so empty fields pass this check and are sent as
        // null.
        if (ActualLabour < 0 || ActualElectricity < 0 || ActualOther < 0 || ActualGroup < 0)
        {
            ErrorMessage = "Actual expenses cannot be negative.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Only the period and the four actual figures are sent; granularity, lines and the
            // ledger id are not part of this request.
            await ErpApi.PutAsync(Http, "api/v1/targets/actual-expenses", new
            {
                companyId = CompanyId,
                year = Year,
                month = MonthChoice.Value,
                actualLabourCost = ActualLabour,
                actualElectricityCost = ActualElectricity,
                actualOtherExpenses = ActualOther,
                actualGroupExpenses = ActualGroup,
            });

            StatusMessage = $"Actual expenses for {MonthChoice.Label} {Year} saved.";
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    public void OpenDashboard() => RequestOpenDashboard?.Invoke();

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();
}

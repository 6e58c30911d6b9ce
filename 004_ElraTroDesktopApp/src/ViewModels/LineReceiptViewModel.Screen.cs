using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.RouteCollections;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Take payments from a whole line - a sales route, a load sheet, or a single
/// party at the counter - on one screen, and post them as one Receipt voucher.
///
/// Tick the parties who paid and key what each one paid against what they owe.
/// </summary>
public partial class LineReceiptViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private bool _collectorTyped;

    public LineReceiptViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
        _date = DateOnly.FromDateTime(DateTime.Today);
    }

    /// <summary>Asks the host to open the register.</summary>
    public event Action? RequestRegister;

    public ObservableCollection<LineReceiptSource> Routes { get; } = new();
    public ObservableCollection<LineReceiptSource> LoadSheets { get; } = new();
    public ObservableCollection<LineReceiptSource> Parties { get; } = new();
    public ObservableCollection<CashLedgerOptionDto> CashLedgers { get; } = new();
    public ObservableCollection<LineReceiptCustomerRow> Customers { get; } = new();
    public ObservableCollection<LineReceiptCustomerRow> Visible { get; } = new();

    [ObservableProperty]
    private bool _byLoadSheet;

    /// <summary>One party at the counter instead of a whole route or load sheet.</summary>
    [ObservableProperty]
    private bool _byParty;

    [ObservableProperty]
    private LineReceiptSource? _selectedParty;

    [ObservableProperty]
    private LineReceiptSource? _selectedRoute;

    [ObservableProperty]
    private LineReceiptSource? _selectedLoadSheet;

    [ObservableProperty]
    private DateOnly _date;

    [ObservableProperty]
    private string _collectorName = string.Empty;

    [ObservableProperty]
    private string _collectorPhone = string.Empty;

    [ObservableProperty]
    private CashLedgerOptionDto? _cashLedger;

    [ObservableProperty]
    private string _remarks = string.Empty;

    [ObservableProperty]
    private string _search = string.Empty;

    [ObservableProperty]
    private bool _onlyTicked;

    [ObservableProperty]
    private bool _includeSettled;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isPosting;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _sheetText;

    [ObservableProperty]
    private bool _canGenerate;

    [ObservableProperty]
    private string _totalText = "Rs. 0.00";

    [ObservableProperty]
    private string _tickedText = "0 customer(s) ticked";

    [ObservableProperty]
    private string _problem = "Choose a route or a load sheet.";

    public string CompanyName { get; private set; } = string.Empty;
    public RouteCollectionSheetDto? Sheet { get; private set; }

    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;

    public bool ShowRoute => !ByLoadSheet && !ByParty;
    public bool ShowLoadSheet => ByLoadSheet && !ByParty;

    public string ScreenTitle => ByParty ? "Quick Receipt" : "Line Receipt";

    public string ScreenSubtitle => ByParty
        ? "Cash from one party: pick the party, type the amount - the oldest bills are settled first. Print the slip with the balance left."
        : "Collect from a route's customers and post it as one cash receipt.";

    private void SourceChanged()
    {
        OnPropertyChanged(nameof(ShowRoute));
        OnPropertyChanged(nameof(ShowLoadSheet));
        OnPropertyChanged(nameof(ScreenTitle));
        OnPropertyChanged(nameof(ScreenSubtitle));
        _ = LoadSheetAsync();
    }

    /// <summary>
    /// Route, load sheet and party are exclusive modes: setting one flag clears the other, and each
    /// change reloads the sheet. When a flag is cleared the other handler reloads again, and the
    /// load version keeps only the last result.
    /// </summary>
    partial void OnByLoadSheetChanged(bool value)
    {
        if (value)
        {
            ByParty = false;
        }
        SourceChanged();
    }

    partial void OnByPartyChanged(bool value)
    {
        if (value)
        {
            ByLoadSheet = false;
        }
        SourceChanged();
    }

    /// <summary>
    /// A selection reloads only while its own mode is shown, so picking from a hidden list does not
    /// replace the sheet in use.
    /// </summary>
    partial void OnSelectedPartyChanged(LineReceiptSource? value)
    {
        if (ByParty)
        {
            _ = LoadSheetAsync();
        }
    }

    partial void OnSelectedRouteChanged(LineReceiptSource? value)
    {
        if (ShowRoute)
        {
            _ = LoadSheetAsync();
        }
    }

    partial void OnSelectedLoadSheetChanged(LineReceiptSource? value)
    {
        if (ShowLoadSheet)
        {
            _ = LoadSheetAsync();
        }
    }

    partial void OnDateChanged(DateOnly value) => _ = LoadSheetAsync();

    partial void OnCollectorNameChanged(string value) => Recalc();

    partial void OnCashLedgerChanged(CashLedgerOptionDto? value) => Recalc();

    partial void OnSearchChanged(string value) => ApplyFilter();

    partial void OnOnlyTickedChanged(bool value) => ApplyFilter();

    /// <summary>
    /// Include-settled is sent only for route and load-sheet loads; a party load always asks with
    /// true.
    /// </summary>
    partial void OnIncludeSettledChanged(bool value) => _ = LoadSheetAsync();

    /// <summary>Only an approver may name somebody else as the collector.</summary>
    public bool CanSetCollector => UserRights.Has(_settings, "Vouchers.Approve");
    private string SignedInName => _settings.Get<string>("CurrentUserFullName") ?? string.Empty;

    /// <summary>The clerk typed a collector - keep theirs over the driver/salesman value.</summary>
    public void CollectorEdited() => _collectorTyped = true;

    private LineReceiptSource? Source => ByParty ? SelectedParty : ByLoadSheet ? SelectedLoadSheet : SelectedRoute;

    /// <summary>
    /// Any change in mode, selection or date changes this text, and with it the idempotency key at
    /// the next post.
    /// </summary>
    private string SheetKey => $"{ByParty}|{ByLoadSheet}|{Source?.Id}|{Date:yyyy-MM-dd}";

    /// <summary>
    /// Load the company, its active routes, the load sheets of the last two weeks,
    /// the debtor parties and the cash accounts, then pick what the caller asked for.
    /// </summary>
    public async Task InitializeAsync(Guid? routeId = null, Guid? loadSheetId = null, bool quickReceipt = false)
    {
        if (!CanSetCollector)
        {
            // a clerk without approval rights always collects under his own name
            CollectorName = SignedInName;
        }

        // Nothing is loaded without an active company; the Guid.Empty fallback of CompanyId means
        // none is set.
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Open a company first.";
            return;
        }

        IsLoading = true;
        try
        {
            // The company name is only for display, so a failed lookup falls back to the stored
            // name rather than stopping the load.
            try
            {
                var company = await _client.Companies.GetByIdAsync(CompanyId);
                CompanyName = company.Name;
            }
            catch
            {
                CompanyName = _settings.Get<string>("ActiveCompanyName", null) ?? string.Empty;
            }

            var http = _client.HttpClient;

            var routes = await ElraTro.Desktop.Client.ErpApi.GetAsync<List<SalesRouteRow>>(http,
                $"api/v1/companies/{CompanyId}/sales-routes?activeOnly=true");
            Routes.Clear();
            foreach (var route in routes ?? [])
            {
                // a route shows how many customers it carries
                Routes.Add(new LineReceiptSource(route.Id, route.CustomerCount > 0
                    ? $"{route.Name} ({route.CustomerCount})" : route.Name, false));
            }

            // load sheets from two weeks back to tomorrow, cancelled ones left out
            var today = DateOnly.FromDateTime(DateTime.Today);
            var sheets = await ElraTro.Desktop.Client.ErpApi.GetAsync<List<LoadSheetSummaryRow>>(http,
                $"api/v1/companies/{CompanyId}/load-sheets?from={today.AddDays(-14):yyyy-MM-dd}&to={today.AddDays(1):yyyy-MM-dd}&status=all");
            LoadSheets.Clear();
            // Cancelled sheets are dropped here, after all statuses were requested. The count in
            // brackets is the sheet's total parties.
            foreach (var sheet in (sheets ?? []).Where(s => s.Status != "Cancelled"))
            {
                LoadSheets.Add(new LineReceiptSource(sheet.Id,
                    $"{sheet.Number} · {sheet.DateText}{(sheet.RouteName != null ? " · " + sheet.RouteName : string.Empty)} ({sheet.TotalParties})",
                    true));
            }

            // one party at the counter: every active party in a debtor group,
            // sorted by name
            var groups = await _client.AccountGroups.GetAllAsync(CompanyId);
            var debtors = SalesmanAssignmentViewModel.DebtorGroupIds(groups);
            Parties.Clear();
            // One page of up to 100000 ledgers is fetched; only active ledgers in a debtor group
            // are kept.
            var parties = await _client.Ledgers.GetAllAsync(CompanyId, 1, 100000, null);
            foreach (var customer in parties.Items
                .Where(l => l.IsActive && debtors.Contains(l.AccountGroupId))
                .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
            {
                Parties.Add(new LineReceiptSource(customer.Id, string.IsNullOrWhiteSpace(customer.PhoneNumber)
                    ? customer.Name : $"{customer.Name} · {customer.PhoneNumber}", false));
            }

            // cash account the money is banked into
            CashLedgers.Clear();
            foreach (var cash in await RouteCollectionApis.RouteCollectionCashLedgersAsync(_client.HttpClient, CompanyId))
            {
                CashLedgers.Add(cash);
            }

            // a cash account is the default, a bank only when there is no cash account
            CashLedger ??= CashLedgers.FirstOrDefault(c => !c.IsBank) ?? CashLedgers.FirstOrDefault();
            if (CashLedgers.Count == 0)
            {
                ErrorMessage = "No Cash-in-Hand ledger found - add one under Cash-in-Hand first.";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }

        // Quick receipt only switches to party mode; no party is picked, so the clerk chooses one.
        if (quickReceipt)
        {
            ByParty = true;
            return;
        }

        // A requested load sheet wins over a requested route. An id not in the loaded lists leaves
        // the selection empty.
        if (loadSheetId is { } sheetToPick)
        {
            ByLoadSheet = true;
            SelectedLoadSheet = LoadSheets.FirstOrDefault(s => s.Id == sheetToPick);
        }
        else if (routeId is { } route)
        {
            SelectedRoute = Routes.FirstOrDefault(r => r.Id == route);
        }
    }

    [RelayCommand]
    public async Task LoadSheetAsync()
    {
        var source = Source;
        // Each load takes a fresh number; after the await only the load whose number still matches
        // may write results, so a slow earlier reply cannot replace a later choice.
        var version = ++_loadVersion;

        // wipe BEFORE the early-out - switching to an empty choice must clear the
        // old sheet, not leave it on screen looking loaded
        Customers.Clear();
        Visible.Clear();
        Sheet = null;
        SheetText = null;

        if (source == null || CompanyId == Guid.Empty)
        {
            IsLoading = false;
            Recalc();
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var result = ByParty
                ? await RouteCollectionApis.RouteCollectionSheetAsync(_client.HttpClient, CompanyId,
                    null, null, Date, true, ledgerId: source.Id)
                : await RouteCollectionApis.RouteCollectionSheetAsync(_client.HttpClient, CompanyId,
                    ByLoadSheet ? null : source.Id, ByLoadSheet ? source.Id : null, Date, IncludeSettled);

            // a stale day or choice must not overwrite what the clerk has now asked for
            if (version != _loadVersion)
            {
                return;
            }

            Sheet = result;
            foreach (var customer in result.Customers)
            {
                // Each row calls Recalc when it changes, so totals and the problem text follow
                // every tick and amount.
                Customers.Add(new LineReceiptCustomerRow(customer, Recalc));
            }

            if (!CanSetCollector)
            {
                // a clerk without approval rights collects under his own name
                CollectorName = SignedInName;
            }
            else if (!_collectorTyped)
            {
                // In party mode the sheet's salesman and driver are ignored and the signed-in user
                // becomes the collector. Otherwise salesman is preferred over driver, and the
                // signed-in user is used when neither is set.
                CollectorName = (ByParty ? null : result.SalesmanName ?? result.DriverName) ?? SignedInName;
            }
            // the driver's number, when none was typed
            if (string.IsNullOrWhiteSpace(CollectorPhone) && !string.IsNullOrWhiteSpace(result.DriverPhone))
            {
                CollectorPhone = result.DriverPhone;
            }

            if (result.DefaultCashLedgerId is { } dl)
            {
                // A sheet default that is not in the loaded cash accounts leaves the current
                // choice in place.
                CashLedger = CashLedgers.FirstOrDefault(c => c.Id == dl) ?? CashLedger;
            }

            // For example, 3 customers owing 1500 shows "3 customer(s) · due Rs." followed by 1500
            // formatted by RouteCollectionRules.Money, with no suffix because the list is not
            // empty.
            SheetText = ByParty
                ? result.TotalPending > 0
                    ? $"Due Rs. {RouteCollectionRules.Money(result.TotalPending)} · type the amount received - the oldest bills are settled first"
                    : "Nothing due - a receipt goes on account as an advance"
                : $"{result.Customers.Count} customer(s) · due Rs. {RouteCollectionRules.Money(result.TotalPending)}{(result.Customers.Count == 0 ? (ByLoadSheet ? " · no customers on this load sheet" : " · nobody on this route has anything due") : string.Empty)}";

            // a single party's bills are shown opened up
            if (ByParty)
            {
                foreach (var row in Customers)
                {
                    row.IsExpanded = true;
                }
            }
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // a sheet that has moved on has no business being shown
            if (version == _loadVersion)
            {
                ErrorMessage = ElraTro.Desktop.Client.ErpApi.Friendly(ex);
            }
        }
        finally
        {
            // only the latest load clears the busy flag
            if (version == _loadVersion)
            {
                IsLoading = false;
            }
            // Recalc runs even for a stale load, since the rows were cleared at its start and the
            // totals must match.
            Recalc();
        }
    }

    private void ApplyFilter()
    {
        var query = (Search ?? string.Empty).Trim();
        Visible.Clear();
        foreach (var customer in Customers)
        {
            if (OnlyTicked && !customer.IsTicked)
            {
                continue;
            }
            // A row is kept when the trimmed query matches the name or a bill's invoice number
            // ignoring case, or the phone as written. The bill number falls back to the bill
            // reference.
            if (query.Length > 0
                && !customer.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                && customer.Customer.Phone?.Contains(query) != true
                && !customer.Customer.Bills.Any(b => (b.InvoiceNumber ?? b.BillReference).Contains(query, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            Visible.Add(customer);
        }
    }

    [RelayCommand]
    public void TickAll()
    {
        // Only visible rows that still owe something are ticked; rows hidden by the filter, and
        // rows owing nothing, stay as they are.
        foreach (var customer in Visible.Where(c => c.Customer.TotalPending > 0 && !c.IsTicked).ToList())
        {
            customer.IsTicked = true;
        }
    }

    [RelayCommand]
    public void ClearAll()
    {
        // Unlike TickAll this clears every row, hidden ones included.
        foreach (var customer in Customers.Where(c => c.IsTicked).ToList())
        {
            customer.IsTicked = false;
        }
    }

    // What the ticked parties paid.
    public decimal Total => Math.Round(Customers.Where(c => c.IsTicked).Sum(c => c.Amount), 2, MidpointRounding.AwayFromZero);

    // What the ticked parties still owe. When Total is below it the gap stays due
    // as part payments; when above it the excess goes on account as advances.
    public decimal TickedPendingTotal =>
        Math.Round(Customers.Where(c => c.IsTicked).Sum(c => c.TickedPending), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A ticked row with no amount is not counted, so it alone cannot satisfy the tick check in
    /// Recalc.
    /// </summary>
    public int TickedCount => Customers.Count(c => c.IsTicked && c.Amount > 0);

    private void Recalc()
    {
        TotalText = "Rs. " + RouteCollectionRules.Money(Total);
        TickedText = $"{TickedCount} customer(s) ticked"
            + (CashLedger == null ? string.Empty : " · into " + CashLedger.Name);

        // Only the first problem found is shown, in this order. CanGenerate needs none at all and
        // no post running.
        Problem = Sheet == null ? (ByParty ? "Choose the party who paid." : "Choose a route or a load sheet.")
            : string.IsNullOrWhiteSpace(CollectorName) ? "Enter who collected the money (line manager)."
            : CashLedger == null ? "Choose the cash account the money goes into."
            : TickedCount == 0 ? "Tick at least one customer who paid."
            : Customers.Any(c => c.HasError) ? "Fix the amounts marked in red."
            : null;

        CanGenerate = Problem == null && !IsPosting;
    }

    /// <summary>
    /// The text shown to confirm posting: the voucher, the amount, the customers
    /// credited, any part payments or advances, and who collected the money.
    /// </summary>
    public string ConfirmText()
    {
        var text = $"One Receipt voucher dated {Date:dd-MM-yyyy}: {CashLedger?.Name} debited Rs. {RouteCollectionRules.Money(Total)}, and {TickedCount} customer(s) credited against the invoices ticked.";
        // Positive means more was received than the ticked rows owe. For example, Total 1200
        // against 1000 pending gives 200 on account; 800 against 1000 leaves 200 due.
        var shortfall = Total - TickedPendingTotal;
        if (shortfall < 0)
        {
            text += $"\n\nTicked invoices total Rs. {RouteCollectionRules.Money(TickedPendingTotal)}; Rs. {RouteCollectionRules.Money(-shortfall)} stays due (part payments).";
        }
        else if (shortfall > 0)
        {
            text += $"\n\nTicked invoices total Rs. {RouteCollectionRules.Money(TickedPendingTotal)}; Rs. {RouteCollectionRules.Money(shortfall)} goes on account (advances).";
        }
        return text + $"\n\nCollected by {CollectorName.Trim()}.";
    }

    /// <summary>Post the whole day as one Receipt voucher. Returns it, or null.</summary>
    public async Task<RouteCollectionDto?> GenerateAsync()
    {
        // Recomputed first so the check below sees the current ticks, collector and cash account
        // rather than a value left by an earlier edit.
        Recalc();
        if (!CanGenerate || Sheet == null || CashLedger == null)
        {
            ErrorMessage = Problem;
            return null;
        }

        // The idempotency key is tied to the route or sheet, mode and date. A retry of the same
        // line reuses the key so the server can tell a repeated post from a new one; a change of
        // line gets a new key.
        if (_keySheet != SheetKey)
        {
            // never let a new line be posted under the one we just did
            _keySheet = SheetKey;
            _idempotencyKey = Guid.NewGuid();
        }

        // Rows whose ToEntry gives null are dropped, so only real entries are sent.
        var entries = Customers.Select(c => c.ToEntry()).OfType<RouteCollectionEntryRequest>().ToList();
        IsPosting = true;
        // Set at once, before the await, so a second click cannot start another post; IsPosting
        // alone only blocks it once Recalc runs.
        CanGenerate = false; // double-click guard
        ErrorMessage = null;
        try
        {
            var created = await RouteCollectionApis.CreateRouteCollectionAsync(_client.HttpClient, CompanyId,
                new CreateRouteCollectionRequest(Date,
                    ByParty ? null : Sheet.RouteId,
                    ShowLoadSheet ? SelectedLoadSheet?.Id : null,
                    CollectorName.Trim(),
                    string.IsNullOrWhiteSpace(CollectorPhone) ? null : CollectorPhone.Trim(),
                    CashLedger.Id,
                    string.IsNullOrWhiteSpace(Remarks) ? null : Remarks.Trim(),
                    _idempotencyKey,
                    entries));
            // After a successful post the key is released, so the next post on the same line draws
            // a new key instead of being treated as the one just made.
            _keySheet = string.Empty;
            Remarks = string.Empty;
            // After posting the sheet is reloaded, so settled bills drop off and the ticks are
            // cleared.
            await LoadSheetAsync();
            return created;
        }
        catch (ApiException ex)
        {
            // A rejected post releases the key too, so the corrected attempt goes with a new key;
            // other failures keep it, so a retry after a lost reply reuses it.
            _keySheet = string.Empty;
            ErrorMessage = ElraTro.Desktop.Client.ErpApi.ExtractMessage(ex.Details) ?? ex.Message;
            return null;
        }
        catch (Exception ex)
        {
            ErrorMessage = ElraTro.Desktop.Client.ErpApi.Friendly(ex);
            return null;
        }
        finally
        {
            IsPosting = false;
            Recalc();
        }
    }

    private int _loadVersion;

    private Guid _idempotencyKey = Guid.NewGuid();
    private string _keySheet = string.Empty;

    [RelayCommand]
    public void OpenRegister() => RequestRegister?.Invoke();

    /// <summary>The HTTP client of the active company's connection.</summary>
    public HttpClient Http => _client.HttpClient;

    /// <summary>The active company's id.</summary>
    public Guid Company => CompanyId;

    /// <summary>Needs the voucher-approval right.</summary>
    public bool CanHandOver => UserRights.Has(_settings, "Vouchers.Approve");

    /// <summary>Cancel a collection. Needs the voucher-deletion right.</summary>
    public bool CanCancel => UserRights.Has(_settings, "Vouchers.Delete");
}

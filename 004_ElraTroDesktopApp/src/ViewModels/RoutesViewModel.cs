using System.Collections.ObjectModel;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Sales Van Routes. Two tabs: the Routes list with its customer assignments, and a
/// per-route summary of orders, sales, receivables and load sheets.</summary>
public partial class RoutesViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    // The catalogue list is small, so the search filters it locally per keystroke rather than
    // round-tripping.
    private List<SalesRouteRow> _allRoutes = new();

    [ObservableProperty] private int _selectedTab;            // 0 Routes, 1 Route Summary
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    // ---------------------------------------------------------------- Routes tab

    public ObservableCollection<SalesRouteRow> Routes { get; } = new();

    [ObservableProperty] private string _routeSearch = string.Empty;
    /// <summary>The route Edit and Delete act on when no row is passed - the explicit
    /// parameter wins over this.</summary>
    [ObservableProperty] private SalesRouteRow? _selectedRoute;
    [ObservableProperty] private RouteCustomerRow? _selectedCustomer;

    public ObservableCollection<RouteCustomerRow> Customers { get; } = new();

    /// <summary>
    /// Recomputed by hand after the Customers list changes, since its count change does not raise
    /// this property.
    /// </summary>
    public string CustomersHeader => SelectedRoute is null
        ? "Customers - pick a route"
        : $"{SelectedRoute.Name} - {Customers.Count} customer(s)";

    /// <summary>The picker stays hidden on an inactive route and until a route is picked
    /// at all.</summary>
    public bool CanAddCustomers => SelectedRoute is { IsActive: true };

    // The add/edit form. EditingRouteId is null on a new route, so the title reads
    // "Add Route", not "Edit".
    [ObservableProperty] private bool _isFormOpen;
    [ObservableProperty] private Guid? _editingRouteId;
    [ObservableProperty] private string _formName = string.Empty;
    [ObservableProperty] private string? _formCode;
    [ObservableProperty] private string? _formArea;
    [ObservableProperty] private PickOption? _formSalesman;
    [ObservableProperty] private PickOption? _formVehicle;
    [ObservableProperty] private decimal? _formSortOrder = 0;
    [ObservableProperty] private string? _formRemarks;
    [ObservableProperty] private bool _formIsActive = true;

    /// <summary>The visit days, one tickbox each, Monday first.</summary>
    public ObservableCollection<VisitDayChoice> VisitDays { get; } = new();
    public ObservableCollection<PickOption> SalesmanOptions { get; } = new();
    public ObservableCollection<PickOption> VehicleOptions { get; } = new();

    public string FormTitle => EditingRouteId is null ? "Add Route" : "Edit Route";

    // The add-customers panel. The picklist is the unassigned customers by default;
    // "Show all" widens it to every customer not already on this route.
    [ObservableProperty] private bool _isPickOpen;
    [ObservableProperty] private bool _pickShowAll;
    [ObservableProperty] private string _pickSearch = string.Empty;
    public ObservableCollection<PickCustomerRow> PickList { get; } = new();
    private List<PickCustomerRow> _pickAll = new();
    public int PickedCount => _pickAll.Count(p => p.IsPicked);

    // ---------------------------------------------------------------- Route Summary tab

    /// <summary>Per-route orders, sales, receivables and load sheets over a date range.</summary>
    [ObservableProperty] private DateOnly _summaryFrom;
    [ObservableProperty] private DateOnly _summaryTo;
    [ObservableProperty] private string? _summaryTotals;

    public ObservableCollection<RouteSummaryRow> Summary { get; } = new();

    private Guid CompanyId
    {
        get
        {
            var id = _settings.Get<Guid?>("ActiveCompanyId");
            // With no active company this gives Guid.Empty, which LoadAsync and LoadSummaryAsync
            // treat as "no company open".
            return id ?? Guid.Empty;
        }
    }

    /// <summary>(Routes catalogue and the summary are both under /sales-routes.)</summary>
    private string Base => $"api/v1/companies/{CompanyId}/sales-routes";

    public RoutesViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
        foreach (var day in new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" })
            VisitDays.Add(new VisitDayChoice(day));
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The summary range defaults to the current month so far, for example 1 Mar to 14 Mar when
        // today is 14 Mar.
        SummaryFrom = new DateOnly(today.Year, today.Month, 1);
        SummaryTo = today;
    }

    /// <summary>Fired with the route a load sheet should prefill for - null for a blank one.</summary>
    public event Action<Guid?>? RequestNewLoadSheet;

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Open a company first.";
            return;
        }
        await RunAsync(async () =>
        {
            var before = SelectedRoute;
            var routes = await ErpApi.GetAsync<List<SalesRouteRow>>(_client.HttpClient, Base);
            _allRoutes = routes;
            ApplyRouteSearch();
            // Re-selects the same route by Id, not by reference, since the reload returns new row
            // objects. Falls back to the first route when the old one is gone or was never set,
            // and stays null on an empty list.
            SelectedRoute = Routes.FirstOrDefault(r => r.Id == before?.Id) ?? Routes.FirstOrDefault();
            // When the selection comes back as the very same object, OnSelectedRouteChanged does
            // not fire, so the customer list is reloaded here instead. Any other outcome of the
            // assignment above fires the handler, which does its own reload.
            if (SelectedRoute is not null && SelectedRoute == before)
                await LoadCustomersAsync();
            // The salesman/vehicle pickers are best-effort: a failure here still leaves a
            // working routes screen.
            try
            {
                // These two fetches share one try, so if either fails, neither picker is refreshed
                // and both keep their previous options.
                var men = await ErpApi.GetAsync<List<BranoRel.Application.Features.Salesmen.Dtos.SalesmanDto>>(
                    _client.HttpClient, $"api/v1/companies/{CompanyId}/salesmen?includeInactive=true");
                var vehicles = await ErpApi.GetAsync<List<BranoRel.Application.Features.Dispatch.VehicleDto>>(
                    _client.HttpClient, $"api/v1/companies/{CompanyId}/dispatch/vehicles?activeOnly=false");
                SalesmanOptions.Clear();
                // None always comes first, so a route can be saved with no salesman or vehicle.
                SalesmanOptions.Add(PickOption.None);
                foreach (var m in men.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                    SalesmanOptions.Add(new PickOption(m.Id, m.Name, m.IsActive ? null : "inactive"));
                VehicleOptions.Clear();
                VehicleOptions.Add(PickOption.None);
                foreach (var v in vehicles.OrderBy(v => v.RegistrationNumber))
                    VehicleOptions.Add(new PickOption(v.Id, v.RegistrationNumber, v.IsActive ? null : "inactive"));
            }
            catch { }
            StatusMessage = $"{_allRoutes.Count} route(s).";
        });
    }

    private void ApplyRouteSearch()
    {
        var q = (RouteSearch ?? string.Empty).Trim();
        var keep = SelectedRoute;
        Routes.Clear();
        foreach (var r in _allRoutes.Where(r =>
                     q.Length == 0 ||
                     r.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                     (r.Code?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                     (r.Area?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)))
            Routes.Add(r);
        // Clearing Routes can make the grid null out SelectedRoute. The selection is put back only
        // when the route still passes the filter, otherwise it stays as the grid left it.
        if (keep is not null && Routes.Contains(keep))
            SelectedRoute = keep;
    }

    partial void OnRouteSearchChanged(string value) => ApplyRouteSearch();

    partial void OnSelectedRouteChanged(SalesRouteRow? value)
    {
        OnPropertyChanged(nameof(CanAddCustomers));
        // Closing the picker also makes any picker reload still in flight return early, because
        // LoadPickListAsync checks IsPickOpen.
        IsPickOpen = false;                 // a picked list is per route - close it on switching
        _ = LoadCustomersAsync();
    }

    partial void OnEditingRouteIdChanged(Guid? value) => OnPropertyChanged(nameof(FormTitle));

    private async Task LoadCustomersAsync()
    {
        // Cleared before the fetch so a failed or stale load never leaves the previous route's
        // customers under the new header.
        Customers.Clear();
        OnPropertyChanged(nameof(CustomersHeader));
        var route = SelectedRoute;
        if (route is null || CompanyId == Guid.Empty) return;
        try
        {
            // includeInactive: a route's inactive accounts are listed too.
            var rows = await ErpApi.GetAsync<List<RouteCustomerRow>>(
                _client.HttpClient, $"{Base}/customers?routeId={route.Id}&includeInactive=true");
            // Two quick route switches can leave two loads in flight. Without this check the
            // slower, older reply would fill the grid with the wrong route's customers.
            if (SelectedRoute?.Id != route.Id) return;   // the selection moved on while we waited
            foreach (var c in rows) Customers.Add(c);
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        OnPropertyChanged(nameof(CustomersHeader));
    }

    [RelayCommand]
    public void NewRoute()
    {
        EditingRouteId = null;
        FormName = string.Empty;
        FormCode = FormArea = FormRemarks = null;
        FormSalesman = FormVehicle = PickOption.None;
        FormSortOrder = 0;
        FormIsActive = true;
        foreach (var d in VisitDays) d.IsChecked = false;
        IsFormOpen = true;
    }

    /// <summary>Edit a route - the grid row's own button passes the row, the top bar passes
    /// nothing and falls back to the selection.</summary>
    [RelayCommand]
    public void EditRoute(SalesRouteRow? route)
    {
        route ??= SelectedRoute;
        if (route is null) return;
        EditingRouteId = route.Id;
        FormName = route.Name;
        FormCode = route.Code;
        FormArea = route.Area;
        FormRemarks = route.Remarks;
        // If the stored salesman or vehicle is not among the options (for example because the
        // pickers failed to load), the form shows None. Saving from there sends the None option's
        // Id.
        FormSalesman = SalesmanOptions.FirstOrDefault(o => o.Id == route.SalesmanId) ?? PickOption.None;
        FormVehicle = VehicleOptions.FirstOrDefault(o => o.Id == route.DefaultVehicleId) ?? PickOption.None;
        FormSortOrder = route.SortOrder;
        FormIsActive = route.IsActive;
        // VisitDays is stored as a comma list such as "Mon,Wed,Fri". Blank entries and spaces are
        // dropped, and the match ignores case, so " mon , wed" ticks Monday and Wednesday.
        var days = (route.VisitDays ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var d in VisitDays)
            d.IsChecked = days.Contains(d.Day, StringComparer.OrdinalIgnoreCase);
        IsFormOpen = true;
    }

    [RelayCommand]
    public void CancelRoute() => IsFormOpen = false;

    [RelayCommand]
    public async Task SaveRouteAsync()
    {
        if (string.IsNullOrWhiteSpace(FormName)) { ErrorMessage = "Enter the route name."; return; }
        // The sort order is clamped to 0..100000 before the cast, so a typed 250000 is sent as
        // 100000, -5 as 0, and an empty box as 0.
        var order = (int)Math.Clamp(FormSortOrder ?? 0, 0, 100_000);
        var days = VisitDays.Where(d => d.IsChecked).Select(d => d.Day).ToList();
        // The same body does both create and replace, so the editor is one form for New and
        // Edit alike.
        var body = new SaveSalesRouteBody(
            FormName.Trim(), Blank(FormCode)?.ToUpperInvariant(), Blank(FormArea),
            days.Count == 0 ? null : string.Join(",", days),
            FormSalesman?.Id, FormVehicle?.Id,
            order, Blank(FormRemarks), FormIsActive);
        await RunAsync(async () =>
        {
            // A set EditingRouteId means PUT (replace); a null one means POST (create).
            var saved = EditingRouteId is Guid id
                ? await ErpApi.PutAsync<SalesRouteRow>(_client.HttpClient, $"{Base}/{id}", body)
                : await ErpApi.PostAsync<SalesRouteRow>(_client.HttpClient, Base, body);
            IsFormOpen = false;
            // Reloading resets the selection to the previous or first route. The line after it
            // then moves the selection onto the saved route, which is what a newly created route
            // needs.
            await LoadAsync();
            SelectedRoute = Routes.FirstOrDefault(r => r.Id == saved.Id) ?? SelectedRoute;
            StatusMessage = $"Route {saved.Name} saved.";
        });
    }

    [RelayCommand]
    public async Task DeleteRouteAsync(SalesRouteRow? route)
    {
        route ??= SelectedRoute;
        if (route is null) return;
        await RunAsync(async () =>
        {
            // The route's customers are not left pointing at a deleted route - they come back
            // as unassigned.
            await ErpApi.DeleteAsync(_client.HttpClient, $"{Base}/{route.Id}");
            await LoadAsync();
            // Uses the CustomerCount held in the row from before the delete, since that route is
            // no longer in the reloaded list.
            StatusMessage = route.CustomerCount > 0
                ? $"Route {route.Name} deleted; its {route.CustomerCount} customer(s) are now on no route."
                : $"Route {route.Name} deleted.";
        });
    }

    /// <summary>The grid row's own ✕ passes the row; the top bar falls back to the selection -
    /// as Edit and Delete do.</summary>
    [RelayCommand]
    public async Task RemoveCustomerAsync(RouteCustomerRow? customer)
    {
        customer ??= SelectedCustomer;
        if (customer is null) return;
        await RunAsync(async () =>
        {
            // Off the route, not out of the catalogue: put the account back with no route.
            await ErpApi.PutAsync<AssignRouteResult>(_client.HttpClient, $"{Base}/customers",
                new AssignRouteBody(null, new List<Guid> { customer.LedgerId }));
            // A full reload rather than a customer-only refresh, so the route grid's counts are
            // updated as well.
            await LoadAsync();
            StatusMessage = $"{customer.Name} taken off the route.";
        });
    }

    [RelayCommand]
    public async Task OpenPickAsync()
    {
        var route = SelectedRoute;
        if (route is null || !route.IsActive) { ErrorMessage = "Pick an active route first."; return; }
        PickSearch = string.Empty;
        IsPickOpen = true;
        await LoadPickListAsync();
    }

    [RelayCommand]
    public void ClosePick() => IsPickOpen = false;

    private async Task LoadPickListAsync()
    {
        // Skips the fetch when the panel is closed, for example when "Show all" is toggled with
        // the panel hidden.
        if (!IsPickOpen || SelectedRoute is not { } route) return;
        try
        {
            // Unassigned customers by default; every customer behind the toggle.
            var url = PickShowAll
                ? $"{Base}/customers"
                : $"{Base}/customers?unassigned=true";
            var rows = await ErpApi.GetAsync<List<RouteCustomerRow>>(_client.HttpClient, url);
            // Show-all lists every customer, including those already on this route. They are
            // dropped here so the picker only offers moves onto the route.
            _pickAll = rows.Where(r => r.RouteId != route.Id).Select(r => new PickCustomerRow(r)).ToList();
            // Each picker row is watched so the "n picked" count follows every tickbox. The rows
            // are rebuilt on each load, so handlers on older rows go with them.
            foreach (var p in _pickAll) p.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PickCustomerRow.IsPicked)) OnPropertyChanged(nameof(PickedCount));
            };
            ApplyPickSearch();
            OnPropertyChanged(nameof(PickedCount));
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
    }

    private void ApplyPickSearch()
    {
        var q = (PickSearch ?? string.Empty).Trim();
        PickList.Clear();
        foreach (var p in _pickAll.Where(p =>
                     q.Length == 0 ||
                     p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                     (p.Address?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                     (p.PhoneNumber?.Contains(q) ?? false)))
            PickList.Add(p);
    }

    partial void OnPickSearchChanged(string value) => ApplyPickSearch();
    partial void OnPickShowAllChanged(bool value) => _ = LoadPickListAsync();

    [RelayCommand]
    public void PickAllShown()
    {
        // Works as a toggle over the shown rows. If any is unticked, all are ticked; if all are
        // ticked already, all are cleared.
        var target = PickList.Any(p => !p.IsPicked);
        foreach (var p in PickList) p.IsPicked = target;
    }

    [RelayCommand]
    public async Task AddPickedAsync()
    {
        var route = SelectedRoute;
        if (route is null) return;
        // Reads from _pickAll, not PickList, so ticked customers hidden by the current search are
        // still added.
        var ids = _pickAll.Where(p => p.IsPicked).Select(p => p.Row.LedgerId).ToList();
        if (ids.Count == 0) { ErrorMessage = "Tick the customers to add."; return; }
        await RunAsync(async () =>
        {
            var r = await ErpApi.PutAsync<AssignRouteResult>(_client.HttpClient, $"{Base}/customers",
                new AssignRouteBody(route.Id, ids));
            IsPickOpen = false;
            await LoadAsync();
            StatusMessage = $"{r.Updated} customer(s) put on {route.Name}.";
        });
    }

    // -------------------------------------------------------- route summary

    /// <summary>Asks for a new load sheet prefilled to the selected route, or a blank one.</summary>
    [RelayCommand]
    public void NewLoadSheet() => RequestNewLoadSheet?.Invoke(SelectedRoute?.Id);

    [RelayCommand]
    public async Task LoadSummaryAsync()
    {
        if (CompanyId == Guid.Empty) return;
        // A one-day range, where From equals To, is allowed.
        if (SummaryFrom > SummaryTo) { ErrorMessage = "The From date must be on or before the To date."; return; }
        await RunAsync(async () =>
        {
            var list = await ErpApi.GetAsync<List<RouteSummaryRow>>(_client.HttpClient,
                $"{Base}/summary?from={SummaryFrom:yyyy-MM-dd}&to={SummaryTo:yyyy-MM-dd}");
            Summary.Clear();
            foreach (var r in list) Summary.Add(r);
            SummaryTotals = $"Orders {list.Sum(r => r.Orders)} · ₹ {LoadSheetFormat.Amt(list.Sum(r => r.OrderValue))}" +
                            $"    " +
                            $"Sales {list.Sum(r => r.Invoices)} · ₹ {LoadSheetFormat.Amt(list.Sum(r => r.SalesValue))}" +
                            $"    " +
                            $"Receivable ₹ {LoadSheetFormat.Amt(list.Sum(r => r.Receivable))}" +
                            $"    Load sheets {list.Sum(r => r.LoadSheets)}";
        });
    }

    /// <summary>Opening the summary tab loads it the first time, so the user never lands on an
    /// empty summary.</summary>
    partial void OnSelectedTabChanged(int value)
    {
        // Only an empty summary triggers the load. A range that really returned no rows is fetched
        // again on each visit to the tab.
        if (value == 1 && Summary.Count == 0) _ = LoadSummaryAsync();
    }

    // ---------------------------------------------------------------- helpers

    private async Task RunAsync(Func<Task> action)
    {
        // Every command goes through here, so an exception becomes a friendly ErrorMessage instead
        // of escaping to the UI. An ErrorMessage left by an earlier command is cleared first.
        IsLoading = true;
        ErrorMessage = null;
        try { await action(); }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims anything else.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/*
 * Backs a screen that loads the active company's dealers with their GPS points, plus its dispatch
 * locations (depots, warehouses, landmarks), from the ERP's REST endpoints. The user can set or
 * clear a dealer's GPS, create, edit or delete locations, and open one point or a pin map of
 * everything in the browser. Server calls go through RunAsync, which raises IsLoading, clears
 * ErrorMessage and turns exceptions into friendly text. LoadAsync fills the route and salesman
 * choices first. After that, LoadDealersCoreAsync reloads both lists after each change and
 * whenever the route, salesman or missing-only filter changes.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.DealerLocations;
using BranoRel.Application.Features.Routes;
using BranoRel.Application.Features.Salesmen.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Two lists, one screen: the dealers (their shops, already in the ERP) with a GPS for each, and the depots / warehouses /
/// landmarks.
///
/// The dealers can be filtered by route / salesman, by a search text, or to those that still have no GPS.
/// </summary>
public partial class DealerLocationsViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    public DealerLocationsViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    /// <summary>
    /// Read from the settings store on every access, so each URL uses the company stored at that
    /// moment. A missing setting gives Guid.Empty, which the loaders treat as no company open.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;

    /// <summary>
    /// Prefix for every endpoint, e.g. api/v1/companies/{company id}/dealer-map.
    /// </summary>
    private string Base => $"api/v1/companies/{CompanyId}";

    public ObservableCollection<DealerLocationDto> Dealers { get; } = new();

    /// <summary>Warehouses / depots / landmarks.</summary>
    public ObservableCollection<DispatchLocationDto> Locations { get; } = new();

    /// <summary>
    /// Each option list starts with a null-Id entry meaning no filter. Fill puts that entry back
    /// first whenever it refills the list.
    /// </summary>
    public ObservableCollection<NamedOption> RouteOptions { get; } = new() { new NamedOption(null, "All routes") };

    public ObservableCollection<NamedOption> SalesmanOptions { get; } = new() { new NamedOption(null, "All salesmen") };

    /// <summary>
    /// Choosing the null-Id "None" entry saves a location with no RouteId.
    /// </summary>
    public ObservableCollection<NamedOption> LocationRouteOptions { get; } = new() { new NamedOption(null, "None") };

    /// <summary>
    /// Fixed kind choices; NewLocation starts the form on "Depot".
    /// </summary>
    public IReadOnlyList<string> Kinds { get; } = new[] { "Depot", "Warehouse", "Branch", "Office", "Market area", "Landmark", "Other" };

    /// <summary>
    /// OpenInMaps treats tab 1 as the locations tab and any other value as the dealers tab.
    /// </summary>
    [ObservableProperty]
    private int _selectedTab;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private NamedOption? _route;

    [ObservableProperty]
    private NamedOption? _salesman;

    [ObservableProperty]
    private string? _search;

    [ObservableProperty]
    private bool _missingOnly;

    /// <summary>
    /// A new selection also clears GpsText through OnSelectedDealerChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDealer), nameof(SelectedDealerText))]
    private DealerLocationDto? _selectedDealer;

    /// <summary>The GPS pasted in, as a map link or typed as 'latitude, longitude'.</summary>
    [ObservableProperty]
    private string? _gpsText;

    // ---- locations ----

    [ObservableProperty]
    private DispatchLocationDto? _selectedLocation;

    [ObservableProperty]
    private bool _isLocationFormOpen;

    /// <summary>
    /// Null while creating a location; a value makes SaveLocationAsync send a PUT to that id. A
    /// change refreshes LocationFormTitle.
    /// </summary>
    [ObservableProperty]
    private Guid? _editingLocationId;

    [ObservableProperty]
    private string _locationName = string.Empty;

    [ObservableProperty]
    private string _locationKind = "Depot";

    [ObservableProperty]
    private string? _locationAddress;

    [ObservableProperty]
    private string? _locationGps;

    [ObservableProperty]
    private NamedOption? _locationRoute;

    [ObservableProperty]
    private string? _locationRemarks;

    [ObservableProperty]
    private bool _locationIsActive = true;

    public string LocationFormTitle => EditingLocationId == null ? "Create Location" : "Alter Location";

    [ObservableProperty]
    private string _summary = string.Empty;

    /// <summary>
    /// Stays null until the first successful dealer load; ShowMapAsync uses it to decide whether to
    /// load first.
    /// </summary>
    private DealerMapDto? _lastMap;

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Shows a message instead of calling the server with an empty company id.
        if (CompanyId == Guid.Empty) { ErrorMessage = "Open a company first."; return; }

        await RunAsync(async () =>
        {
            // Routes are requested active only, while salesmen include inactive ones. Both route
            // option lists are built from this one response.
            var routes = await ErpApi.GetAsync<List<SalesRouteDto>>(_client.HttpClient, $"{Base}/sales-routes?activeOnly=true");
            var salesmen = await _client.Salesmen.GetAllAsync(CompanyId, includeInactive: true);

            Fill(RouteOptions, "All routes", routes.Select(r => new NamedOption(r.Id, r.Name)));
            Fill(LocationRouteOptions, "None", routes.Select(r => new NamedOption(r.Id, r.Name)));
            Fill(SalesmanOptions, "All salesmen", salesmen.Select(s => new NamedOption(s.Id, s.Name)));

            await LoadDealersCoreAsync();
        });
    }

    /// <summary>
    /// Rebuilds a list as the fixed first entry followed by the items sorted case-insensitively,
    /// e.g. "beta", "Alpha" gives "All routes", "Alpha", "beta".
    /// </summary>
    private static void Fill(ObservableCollection<NamedOption> list, string first, IEnumerable<NamedOption> items)
    {
        list.Clear();
        list.Add(new NamedOption(null, first));
        foreach (var item in items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(item);
        }
    }

    /// <summary>Filters change it so that a new list comes back.</summary>
    partial void OnRouteChanged(NamedOption? value) => LoadDealersAsync();

    /// <summary>
    /// These handlers start a reload without awaiting it; RunAsync catches its failures into
    /// ErrorMessage. Changing Search alone does not reload.
    /// </summary>
    partial void OnSalesmanChanged(NamedOption? value) => LoadDealersAsync();

    partial void OnMissingOnlyChanged(bool value) => LoadDealersAsync();

    partial void OnEditingLocationIdChanged(Guid? value) => OnPropertyChanged(nameof(LocationFormTitle));

    [RelayCommand]
    public Task LoadDealersAsync() => RunAsync(LoadDealersCoreAsync);

    /// <summary>
    /// Has no error handling of its own, so callers wrap it in RunAsync. Filters become query
    /// parameters; with a route and missing-only set, the URL is
    /// dealer-map?routeId={id}&amp;missing=true. Search is trimmed and URL-escaped.
    /// </summary>
    private async Task LoadDealersCoreAsync()
    {
        if (CompanyId == Guid.Empty) return;

        var query = new List<string>();
        if (Route?.Id is { } routeId) query.Add($"routeId={routeId}");
        if (Salesman?.Id is { } salesmanId) query.Add($"salesmanId={salesmanId}");
        if (!string.IsNullOrWhiteSpace(Search)) query.Add("search=" + Uri.EscapeDataString(Search.Trim()));
        if (MissingOnly) query.Add("missing=true");

        var map = await ErpApi.GetAsync<DealerMapDto>(_client.HttpClient, $"{Base}/dealer-map" + (query.Count > 0 ? "?" + string.Join("&", query) : ""));

        // Remembers the selected dealer's ledger id so the selection can be restored after the
        // list is replaced.
        var keep = SelectedDealer?.LedgerId;
        Dealers.Clear();
        foreach (var dealer in map.Dealers) Dealers.Add(dealer);

        Locations.Clear();
        // Locations are always fetched unfiltered, whatever dealer filters are set.
        foreach (var location in await ErpApi.GetAsync<List<DispatchLocationDto>>(_client.HttpClient, $"{Base}/dispatch-locations"))
        {
            Locations.Add(location);
        }

        // Selects the refreshed entry with the same ledger id, or nothing if the filtered list no
        // longer holds it.
        SelectedDealer = Dealers.FirstOrDefault(d => d.LedgerId == keep);
        // Counts come from the server, e.g. "12 on the map · 3 GPS missing".
        Summary = $"{map.WithGps} on the map · {map.Missing} GPS missing";
        _lastMap = map;
    }

    // ---------------------------------------------------------------- GPS of a dealer

    [RelayCommand]
    public async Task SaveGpsAsync()
    {
        // Captured before the reload replaces SelectedDealer, so the request and the status
        // message use the dealer the user chose.
        var dealer = SelectedDealer;
        if (dealer == null) return;

        (decimal Lat, decimal Lon)? gps = DealerGeo.Parse(GpsText);
        // Parse gives null for text that is neither a map link nor a coordinate pair, and nothing
        // is sent.
        if (gps is null) { ErrorMessage = "Paste a Google Maps / OpenStreetMap link, or type latitude, longitude (e.g. 12.971599, 77.594563)."; return; }

        await RunAsync(async () =>
        {
            // After the PUT, the full reload brings back the stored point and the updated counts.
            await ErpApi.PutAsync<DealerLocationDto>(_client.HttpClient, $"{Base}/ledgers/{dealer.LedgerId}/gps", new UpdateDealerGpsRequest(gps.Value.Lat, gps.Value.Lon, null));
            await LoadDealersCoreAsync();
            StatusMessage = $"GPS of {dealer.Name} saved.";
        });
    }

    [RelayCommand]
    public async Task ClearGpsAsync()
    {
        var dealer = SelectedDealer;
        // Does nothing unless a dealer is selected and has a latitude.
        if (dealer is not { Latitude: not null }) return;

        await RunAsync(async () =>
        {
            await ErpApi.DeleteAsync(_client.HttpClient, $"{Base}/ledgers/{dealer.LedgerId}/gps");
            await LoadDealersCoreAsync();
            StatusMessage = $"GPS of {dealer.Name} removed.";
        });
    }

    /// <param name="directions">'dir' opens directions; anything else opens the place.</param>
    [RelayCommand]
    public void OpenInMaps(string? directions)
    {
        // Only the exact, case-sensitive text "dir" asks for directions.
        var isDir = directions == "dir";
        // On the locations tab a selected location with both coordinates wins. Otherwise it falls
        // back to the selected dealer, even on that tab.
        if (SelectedTab == 1 && SelectedLocation is { Latitude: { } lat, Longitude: { } lon }) { Open(DealerGeo.MapsLink(lat, lon, isDir)); return; }
        if (SelectedDealer is { Latitude: { } dLat, Longitude: { } dLon }) { Open(DealerGeo.MapsLink(dLat, dLon, isDir)); return; }

        StatusMessage = "The selected entry has no GPS yet.";
    }

    /// <summary>
    /// One map for everything: the dealers and the active locations that have a GPS, as pins on a page written to the
    /// temp folder and opened in the browser.
    ///
    /// If the dealers were never loaded, they are loaded first.
    /// </summary>
    [RelayCommand]
    public async Task ShowMapAsync()
    {
        // If this load fails, ErrorMessage is set and the map is built from whatever the lists
        // already hold.
        if (_lastMap == null) await LoadDealersAsync();

        // Dealers come from the current filtered list, and only those with both coordinates are
        // kept. Each dealer's popup joins its non-blank address, route, salesman and phone with "
        // · ". Active locations with both coordinates are added as "Name (Kind)" with the flag set
        // to true.
        var points = Dealers.Where(d => d.Latitude is not null && d.Longitude is not null).Select(d => new MapPoint(d.Name, d.Latitude!.Value, d.Longitude!.Value, false, string.Join(" · ", new[] { d.Address, d.RouteName, d.SalesmanName, d.PhoneNumber }.Where(x => !string.IsNullOrWhiteSpace(x))!))).Concat(Locations.Where(l => l.IsActive && l.Latitude is not null && l.Longitude is not null).Select(l => new MapPoint($"{l.Name} ({l.Kind})", l.Latitude!.Value, l.Longitude!.Value, true, l.Address)));

        // Adds each chosen filter to the title, e.g. "Dealer map - R1" when only route R1 is
        // picked.
        var title = $"Dealer map{(Route is { Id: not null } ? $" - {Route.Name}" : "")}{(Salesman is { Id: not null } ? $" - {Salesman.Name}" : "")}";

        try
        {
            // The same file is overwritten on every call.
            var path = Path.Combine(Path.GetTempPath(), "ElraTro", "dealer-map.html");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            await File.WriteAllTextAsync(path, DealerGeo.MapHtml(title, points));

            Open(path);
            StatusMessage = "The dealer map opened in your browser.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"The map could not be opened: {ex.Message}";
        }
    }

    /// <summary>
    /// Shell execution hands a URL or an HTML file path to the system's default handler. A failure
    /// goes to ErrorMessage instead of throwing.
    /// </summary>
    private void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not open the browser: " + ex.Message;
        }
    }

    // ---------------------------------------------------------------- locations

    [RelayCommand]
    public void NewLocation()
    {
        // Clears the form for a new location, with the route set to the "None" entry.
        EditingLocationId = null;
        LocationName = string.Empty;
        LocationKind = "Depot";
        LocationAddress = LocationGps = LocationRemarks = null;
        LocationRoute = LocationRouteOptions.FirstOrDefault();
        LocationIsActive = true;
        IsLocationFormOpen = true;
    }

    [RelayCommand]
    public void EditLocation()
    {
        var location = SelectedLocation;
        if (location == null) return;

        EditingLocationId = location.Id;
        LocationName = location.Name;
        LocationKind = location.Kind;
        LocationAddress = location.Address;
        // The GPS text is filled only when both coordinates exist, in the same format Parse reads
        // back.
        LocationGps = location.Latitude is { } lat && location.Longitude is { } lon ? DealerGeo.Format(lat, lon) : null;
        // A RouteId not among the loaded active routes falls back to "None", and saving then sends
        // no route.
        LocationRoute = LocationRouteOptions.FirstOrDefault(r => r.Id == location.RouteId) ?? LocationRouteOptions.FirstOrDefault();
        LocationRemarks = location.Remarks;
        LocationIsActive = location.IsActive;
        IsLocationFormOpen = true;
    }

    [RelayCommand]
    public void CancelLocation() => IsLocationFormOpen = false;

    [RelayCommand]
    public async Task SaveLocationAsync()
    {
        // Checked before any request; nothing else in the form is required.
        if (string.IsNullOrWhiteSpace(LocationName)) { ErrorMessage = "Location name is required."; return; }

        (decimal Lat, decimal Lon)? gps = null;
        // GPS is optional: blank text saves without coordinates, but non-blank text must parse.
        if (!string.IsNullOrWhiteSpace(LocationGps))
        {
            gps = DealerGeo.Parse(LocationGps);
            if (gps is null) { ErrorMessage = "The GPS is not a valid point - paste a map link or type latitude, longitude."; return; }
        }

        // Name is trimmed, and Blank turns whitespace-only address and remarks into null.
        var request = new SaveDispatchLocationRequest(LocationName.Trim(), LocationKind, Blank(LocationAddress), gps?.Lat, gps?.Lon, LocationRoute?.Id, Blank(LocationRemarks), LocationIsActive);

        await RunAsync(async () =>
        {
            if (EditingLocationId is { } id) await ErpApi.PutAsync<DispatchLocationDto>(_client.HttpClient, $"{Base}/dispatch-locations/{id}", request);
            else await ErpApi.PostAsync<DispatchLocationDto>(_client.HttpClient, $"{Base}/dispatch-locations", request);

            // The form closes only after the server accepts the save; on failure it stays open
            // with ErrorMessage set.
            IsLocationFormOpen = false;
            await LoadDealersCoreAsync();
            StatusMessage = $"Location {request.Name} saved.";
        });
    }

    [RelayCommand]
    public async Task DeleteLocationAsync()
    {
        // Captured so the status message can still name the location after the reload replaces
        // SelectedLocation.
        var location = SelectedLocation;
        if (location == null) return;

        await RunAsync(async () =>
        {
            await ErpApi.DeleteAsync(_client.HttpClient, $"{Base}/dispatch-locations/{location.Id}");
            await LoadDealersCoreAsync();
            StatusMessage = $"Location {location.Name} deleted.";
        });
    }

    /// <summary>
    /// Stops GPS text typed for one dealer from being saved against the next one selected.
    /// </summary>
    partial void OnSelectedDealerChanged(DealerLocationDto? value) => GpsText = null;

    // ---------------------------------------------------------------- plumbing

    private async Task RunAsync(Func<Task> action)
    {
        // Clearing the old error first means only the latest failure is shown.
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// E.g. "  Gate 2 " becomes "Gate 2", and "   " becomes null.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public bool HasDealer => SelectedDealer != null;

    /// <summary>
    /// Example shape: "Name: lat, lon (±15 m) · time by user". "(typed in)" appears when there is
    /// no accuracy, and the time is shown in local time.
    /// </summary>
    public string SelectedDealerText => SelectedDealer is { } d
        ? (d.Latitude is { } lat && d.Longitude is { } lon
            ? $"{d.Name}: {DealerGeo.Format(lat, lon)}{(d.AccuracyMetres is { } acc ? $" (±{acc} m)" : " (typed in)")}{(d.UpdatedAtUtc is { } t ? $" · {t.ToLocalTime():dd-MMM-yyyy HH:mm}" : "")}{(d.UpdatedBy != null ? " by " + d.UpdatedBy : "")}"
            : d.Name + ": no GPS yet.")
        : "Select a customer in the list.";
}

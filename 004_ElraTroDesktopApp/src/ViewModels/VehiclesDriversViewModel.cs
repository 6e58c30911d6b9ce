/*
 * Manages a company's dispatch vehicles and drivers through a REST API, backing list views and an
 * add/edit form for each. LoadAsync fetches both lists and rebuilds the observable collections,
 * including the driver choices offered as a vehicle's default. The New and Edit commands fill the
 * form fields, and the Save commands turn those fields into a request. Save and Delete run through
 * RunAsync, which owns the busy flag and error reporting, and then call LoadAsync so the lists
 * show the server's state. Every request URL is built from the active company id read from
 * settings at call time.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Dispatch;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Vehicles & drivers management: CRUD over the dispatch module — register
/// vehicles (optionally GPS-tracked) and drivers, with a default driver per vehicle.
/// </summary>
public partial class VehiclesDriversViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    // ── Navigation / status ───────────────────────────────────────────────────
    [ObservableProperty] private int _selectedTab;
    /// <summary>
    /// True while a load or a save/delete request is in flight; set back to false in a finally
    /// block, so it clears even when a request throws.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    // ── Vehicles ──────────────────────────────────────────────────────────────
    public ObservableCollection<VehicleDto> Vehicles { get; } = new();
    /// <summary>Drivers available as a vehicle's default, with a leading "none" option.</summary>
    public ObservableCollection<DriverOption> DriverOptions { get; } = new();

    [ObservableProperty] private VehicleDto? _selectedVehicle;
    [ObservableProperty] private bool _isVehicleFormOpen;
    /// <summary>
    /// Null means the form is adding a new vehicle; a value means editing that vehicle. This choice
    /// drives both the title and whether SaveVehicleAsync sends a PUT or a POST.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VehicleFormTitle))]
    private Guid? _editingVehicleId;
    [ObservableProperty] private string _vehicleRegistration = string.Empty;
    [ObservableProperty] private string? _vehicleType;
    /// <summary>
    /// Holds one of the DriverOptions entries; its Id becomes the request's default driver id.
    /// </summary>
    [ObservableProperty] private DriverOption? _vehicleDefaultDriver;
    [ObservableProperty] private bool _vehicleIsActive = true;
    [ObservableProperty] private bool _vehicleGpsEnabled;
    [ObservableProperty] private string? _vehicleGpsDeviceId;
    [ObservableProperty] private string? _vehicleGpsProvider;
    [ObservableProperty] private string? _vehicleTrackingUrlTemplate;

    // ── Drivers ───────────────────────────────────────────────────────────────
    public ObservableCollection<DriverDto> Drivers { get; } = new();

    [ObservableProperty] private DriverDto? _selectedDriver;
    [ObservableProperty] private bool _isDriverFormOpen;
    /// <summary>
    /// Null means add mode and a value means edit mode, as for vehicles; SaveDriverAsync chooses
    /// PUT or POST from it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DriverFormTitle))]
    private Guid? _editingDriverId;
    [ObservableProperty] private string _driverName = string.Empty;
    [ObservableProperty] private string? _driverPhone;
    [ObservableProperty] private string? _driverLicense;
    [ObservableProperty] private bool _driverIsActive = true;

    public VehiclesDriversViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }
    
    public string VehicleFormTitle => EditingVehicleId is null ? "Add Vehicle" : "Edit Vehicle";
    public string DriverFormTitle => EditingDriverId is null ? "Add Driver" : "Edit Driver";

    /// <summary>
    /// Read from the settings store on every access, so switching the active company affects the
    /// next request; Guid.Empty stands for "no company open".
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
    /// <summary>
    /// Example: for company id X this yields "api/v1/companies/X/dispatch", and the vehicle list is
    /// fetched from ".../dispatch/vehicles?activeOnly=false".
    /// </summary>
    private string Base => $"api/v1/companies/{CompanyId}/dispatch";

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Stops before any request, because every URL built from Base embeds the company id.
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Open a company first.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Both lists are fetched before any collection is cleared, so a failed request leaves
            // the previously shown lists unchanged.
            var vehicles = await ErpApi.GetAsync<List<VehicleDto>>(_client.HttpClient, $"{Base}/vehicles?activeOnly=false");
            var drivers = await ErpApi.GetAsync<List<DriverDto>>(_client.HttpClient, $"{Base}/drivers?activeOnly=false");

            Vehicles.Clear();
            foreach (var v in vehicles.OrderBy(v => v.RegistrationNumber)) Vehicles.Add(v);

            Drivers.Clear();
            foreach (var d in drivers.OrderBy(d => d.Name)) Drivers.Add(d);

            // Rebuilt on every load: the "none" entry comes first, followed only by active
            // drivers, in name order because Drivers is already sorted.
            DriverOptions.Clear();
            DriverOptions.Add(DriverOption.None);
            foreach (var d in Drivers.Where(d => d.IsActive)) DriverOptions.Add(new DriverOption(d.Id, d.Name));

            StatusMessage = $"{Vehicles.Count} vehicle(s), {Drivers.Count} driver(s).";
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    // ── Vehicle commands ──────────────────────────────────────────────────────

    [RelayCommand]
    public void NewVehicle()
    {
        EditingVehicleId = null;
        VehicleRegistration = string.Empty;
        VehicleType = null;
        VehicleDefaultDriver = DriverOption.None;
        VehicleIsActive = true;
        VehicleGpsEnabled = false;
        VehicleGpsDeviceId = VehicleGpsProvider = VehicleTrackingUrlTemplate = null;
        IsVehicleFormOpen = true;
    }

    [RelayCommand]
    public void EditVehicle(VehicleDto? vehicle)
    {
        vehicle ??= SelectedVehicle;
        if (vehicle is null) return;
        EditingVehicleId = vehicle.Id;
        VehicleRegistration = vehicle.RegistrationNumber;
        VehicleType = vehicle.VehicleType;
        // A default driver that is inactive, or missing from the last load, has no entry in
        // DriverOptions, so the form falls back to the "none" option.
        VehicleDefaultDriver = DriverOptions.FirstOrDefault(o => o.Id == vehicle.DefaultDriverId) ?? DriverOption.None;
        VehicleIsActive = vehicle.IsActive;
        VehicleGpsEnabled = vehicle.GpsEnabled;
        VehicleGpsDeviceId = vehicle.GpsDeviceId;
        VehicleGpsProvider = vehicle.GpsProvider;
        VehicleTrackingUrlTemplate = vehicle.TrackingUrlTemplate;
        IsVehicleFormOpen = true;
    }

    [RelayCommand]
    public void CancelVehicle() => IsVehicleFormOpen = false;

    [RelayCommand]
    public async Task SaveVehicleAsync()
    {
        // Only a blank registration is rejected here; the error is shown without clearing the form
        // or closing it.
        if (string.IsNullOrWhiteSpace(VehicleRegistration))
        {
            ErrorMessage = "Enter the vehicle's registration number.";
            return;
        }

        // The registration is trimmed and upper-cased, so " ab12 cd " is sent as "AB12 CD".
        // Optional text fields go through Blank, so whitespace-only input is sent as null.
        var request = new SaveVehicleRequest(
            VehicleRegistration.Trim().ToUpperInvariant(), Blank(VehicleType), VehicleDefaultDriver?.Id, VehicleIsActive,
            VehicleGpsEnabled, Blank(VehicleGpsDeviceId), Blank(VehicleGpsProvider), Blank(VehicleTrackingUrlTemplate));

        await RunAsync(async () =>
        {
            // A pattern match on the nullable id both tests it and unwraps it; the vehicle id,
            // when present, selects the PUT to that vehicle's URL.
            if (EditingVehicleId is { } id)
                await ErpApi.PutAsync<VehicleDto>(_client.HttpClient, $"{Base}/vehicles/{id}", request);
            else
                await ErpApi.PostAsync<VehicleDto>(_client.HttpClient, $"{Base}/vehicles", request);
            // Runs only after the request succeeds; if it throws, RunAsync shows the error and the
            // form stays open with the user's input.
            IsVehicleFormOpen = false;
            // Reloads so the list and the default-driver choices reflect the server. The success
            // message is set after the reload, which would otherwise overwrite it with its count
            // summary.
            await LoadAsync();
            StatusMessage = $"Vehicle {request.RegistrationNumber} saved.";
        });
    }

    [RelayCommand]
    public async Task DeleteVehicleAsync(VehicleDto? vehicle)
    {
        // A command parameter takes priority; with no parameter the current list selection is
        // used, and with neither, nothing happens.
        vehicle ??= SelectedVehicle;
        if (vehicle is null) return;
        await RunAsync(async () =>
        {
            await ErpApi.DeleteAsync(_client.HttpClient, $"{Base}/vehicles/{vehicle.Id}");
            await LoadAsync();
            StatusMessage = $"Vehicle {vehicle.RegistrationNumber} removed.";
        });
    }

    // ── Driver commands ───────────────────────────────────────────────────────

    [RelayCommand]
    public void NewDriver()
    {
        EditingDriverId = null;
        DriverName = string.Empty;
        DriverPhone = DriverLicense = null;
        DriverIsActive = true;
        IsDriverFormOpen = true;
    }

    [RelayCommand]
    public void EditDriver(DriverDto? driver)
    {
        driver ??= SelectedDriver;
        if (driver is null) return;
        EditingDriverId = driver.Id;
        DriverName = driver.Name;
        DriverPhone = driver.PhoneNumber;
        DriverLicense = driver.LicenseNumber;
        DriverIsActive = driver.IsActive;
        IsDriverFormOpen = true;
    }

    [RelayCommand]
    public void CancelDriver() => IsDriverFormOpen = false;

    [RelayCommand]
    public async Task SaveDriverAsync()
    {
        if (string.IsNullOrWhiteSpace(DriverName))
        {
            ErrorMessage = "Enter the driver's name.";
            return;
        }

        // The name is trimmed; phone and license become null when blank, using the same Blank rule
        // as the vehicle fields.
        var request = new SaveDriverRequest(DriverName.Trim(), Blank(DriverPhone), Blank(DriverLicense), DriverIsActive);
        await RunAsync(async () =>
        {
            if (EditingDriverId is { } id)
                await ErpApi.PutAsync<DriverDto>(_client.HttpClient, $"{Base}/drivers/{id}", request);
            else
                await ErpApi.PostAsync<DriverDto>(_client.HttpClient, $"{Base}/drivers", request);
            IsDriverFormOpen = false;
            // Reloading refreshes DriverOptions too, so a renamed or deactivated driver shows up
            // correctly in the vehicle form.
            await LoadAsync();
            StatusMessage = $"Driver {request.Name} saved.";
        });
    }

    [RelayCommand]
    public async Task DeleteDriverAsync(DriverDto? driver)
    {
        driver ??= SelectedDriver;
        if (driver is null) return;
        await RunAsync(async () =>
        {
            await ErpApi.DeleteAsync(_client.HttpClient, $"{Base}/drivers/{driver.Id}");
            await LoadAsync();
            StatusMessage = $"Driver {driver.Name} removed.";
        });
    }

    /// <summary>
    /// Shared wrapper for the save and delete actions: it clears any previous error, and any
    /// exception from the action is turned into a friendly ErrorMessage instead of leaving the
    /// command.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        IsLoading = true;
        ErrorMessage = null;
        try { await action(); }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Example: "  GPS-1 " becomes "GPS-1", while "   ", "" and null all become null.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

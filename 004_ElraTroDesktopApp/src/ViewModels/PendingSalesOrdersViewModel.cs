/*
 * Backs a screen that lists a company's open sales orders and can convert an order on the server,
 * raising RequestOpenVoucher so the host can show the resulting voucher. A dispatch editor loads
 * the full voucher together with active vehicles and drivers, fills its bindable fields, and saves
 * them back as a delivery-update command. Inside that editor, a payment panel shows the order's
 * payment summary and posts UPI receipts. A company-wide strict credit-limit switch is reloaded
 * with every order refresh and saved as soon as the user toggles it. Most operations first resolve
 * the active company from settings and return quietly when there is none. Export commands turn the
 * current Orders into rows for CSV, Excel or print.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.OrderPayments;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Pending Sales Orders - a register of open Sales Orders with a one-click
/// action to convert an order into its follow-up voucher, plus dispatch
/// details and UPI payment recording.
/// </summary>
public partial class PendingSalesOrdersViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    /// <summary>
    /// Cleared and refilled on each successful load; the export commands read their rows from this
    /// list.
    /// </summary>
    public ObservableCollection<PendingSalesOrderDto> Orders { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;
    /// <summary>
    /// Used as the target whenever a row command is invoked without a parameter.
    /// </summary>
    [ObservableProperty] private PendingSalesOrderDto? _selectedOrder;

    // ---- Dispatch / delivery editor ----
    [ObservableProperty] private bool _isDispatchOpen;
    [ObservableProperty] private string _dispatchTitle = string.Empty;
    [ObservableProperty] private DeliveryStatusOption? _dispatchStatus;
    [ObservableProperty] private DateTimeOffset? _expectedDeliveryDate;
    [ObservableProperty] private DateTimeOffset? _dispatchedDate;
    [ObservableProperty] private DateTimeOffset? _deliveredDate;
    /// <summary>
    /// Picking a real vehicle here copies its details into the free-text fields below (see
    /// OnSelectedVehicleChanged); the text fields are what the delivery command mainly carries.
    /// </summary>
    [ObservableProperty] private VehicleChoice? _selectedVehicle;
    [ObservableProperty] private DriverChoice? _selectedDriver;
    [ObservableProperty] private string? _vehicleNumber;
    [ObservableProperty] private string? _driverName;
    [ObservableProperty] private string? _driverPhone;
    [ObservableProperty] private string? _gpsTrackingId;
    [ObservableProperty] private string? _courierName;
    [ObservableProperty] private string? _trackingNumber;
    [ObservableProperty] private string? _deliveryNotes;
    [ObservableProperty] private string? _dispatchError;

    /// <summary>
    /// OpenDispatch falls back to the first entry when the voucher's stored status matches no
    /// option.
    /// </summary>
    public IReadOnlyList<DeliveryStatusOption> StatusOptions { get; } = DeliveryStatusOption.All;
    public ObservableCollection<VehicleChoice> VehicleChoices { get; } = new();
    public ObservableCollection<DriverChoice> DriverChoices { get; } = new();

    /// <summary>
    /// Voucher currently loaded in the dispatch editor; while it is Guid.Empty, saving and UPI
    /// recording return without doing anything.
    /// </summary>
    private Guid _dispatchVoucherId;
    /// <summary>
    /// Set while OpenDispatch fills the pickers so the picker change handlers skip their autofill
    /// and the voucher's stored vehicle, GPS and driver values are kept as loaded.
    /// </summary>
    private bool _syncingPickers;

    // ---- Payment (dispatch screen) ----
    [ObservableProperty] private OrderPaymentSummaryDto? _payment;
    [ObservableProperty] private decimal _upiAmount;
    [ObservableProperty] private string? _upiUtr;
    public ObservableCollection<OrderPaymentDto> Payments { get; } = new();
    /// <summary>
    /// These are computed, so their change notifications are raised by hand: HasPayment from
    /// OnPaymentChanged, HasPayments after each refill of Payments.
    /// </summary>
    public bool HasPayment => Payment is not null;
    public bool HasPayments => Payments.Count > 0;

    /// <summary>
    /// Raised when the user wants to open the sales order voucher (e.g. to
    /// inspect it before converting). The shell routes this to the voucher page.
    /// </summary>
    public event Action<Guid>? RequestOpenVoucher;

    public PendingSalesOrdersViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    private Guid GetCompanyId()
    {
        // Reads the setting as a Guid first, then as a string to parse; when both fail, the method
        // returns Guid.Empty, which callers treat as "no company selected".
        var id = _settings.Get<Guid?>("ActiveCompanyId", null);
        return id ?? (Guid.TryParse(_settings.Get<string?>("ActiveCompanyId", null), out var parsed) ? parsed : Guid.Empty);
    }

    [RelayCommand]
    public async Task LoadOrdersAsync()
    {
        var companyId = GetCompanyId();
        // Without a company, the method returns without clearing the list or showing an error.
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        ErrorMessage = null;
        // Reload the credit-limit policy alongside the orders so it stays current.
        _ = LoadSalesOrderSettingsAsync();
        // The policy load started just above is not awaited and runs alongside this fetch; a
        // failure there sets ErrorMessage independently of whether the orders load succeeds.
        try
        {
            var rows = await _client.Vouchers.GetPendingSalesOrdersAsync(companyId);
            // Clearing happens only after the fetch returns, so on failure the previous rows stay
            // visible next to the error.
            Orders.Clear();
            foreach (var r in rows)
            {
                Orders.Add(r);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to load pending sales orders: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void OpenOrderVoucher(PendingSalesOrderDto? order)
    {
        // A row button passes its own order; otherwise the current selection is used.
        order ??= SelectedOrder;
        if (order is null || order.VoucherId == Guid.Empty)
        {
            return;
        }

        RequestOpenVoucher?.Invoke(order.VoucherId);
    }

    [RelayCommand]
    public async Task ProcessOrderAsync(PendingSalesOrderDto? order)
    {
        order ??= SelectedOrder;
        if (order is null)
        {
            return;
        }
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // The server performs the conversion and returns the new voucher's type name, number
            // and id, which the status text and navigation below use.
            var result = await _client.Vouchers.ProcessSalesOrderAsync(companyId, order.VoucherId);
            StatusMessage = $"Order converted to {result.NewVoucherTypeName} '{result.NewVoucherNumber}'. Opening...";

            // Refresh the pending list (this order is now closed) and open the new voucher.
            await LoadOrdersAsync();
            // Raised after the reload, so the converted order has already left the list when the
            // host navigates.
            RequestOpenVoucher?.Invoke(result.NewVoucherId);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to process sales order: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // --------------------------------------------------------------------
    // Dispatch / delivery editor
    // --------------------------------------------------------------------

    [RelayCommand]
    public async Task OpenDispatchAsync(PendingSalesOrderDto? order)
    {
        order ??= SelectedOrder;
        if (order is null)
        {
            return;
        }
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            return;
        }

        DispatchError = null;
        IsLoading = true;
        try
        {
            var http = _client.HttpClient;

            // The full voucher is the source of truth for the delivery (and payment) values -
            // the pending-orders projection can be older than a just-saved payment.
            var voucherTask = _client.Vouchers.GetByIdAsync(companyId, order.VoucherId);
            // All three requests start before any await, so the voucher, vehicle and driver
            // fetches run concurrently.
            var vehiclesTask = ElraTro.Desktop.Client.ErpApi.GetAsync<List<BranoRel.Application.Features.Dispatch.VehicleDto>>(http, $"api/v1/companies/{companyId}/dispatch/vehicles?activeOnly=true");
            var driversTask = ElraTro.Desktop.Client.ErpApi.GetAsync<List<BranoRel.Application.Features.Dispatch.DriverDto>>(http, $"api/v1/companies/{companyId}/dispatch/drivers?activeOnly=true");

            // A failure here propagates to the outer catch, which sets ErrorMessage and leaves the
            // editor closed.
            var voucher = await voucherTask;

            List<BranoRel.Application.Features.Dispatch.VehicleDto> vehicles;
            List<BranoRel.Application.Features.Dispatch.DriverDto> drivers;
            // Vehicle and driver failures are swallowed so the editor still opens; if vehicles
            // fail, drivers are also left empty, and the pickers then hold only the Typed entry.
            try
            {
                vehicles = await vehiclesTask;
                drivers = await driversTask;
            }
            catch
            {
                vehicles = new();
                drivers = new();
            }

            _syncingPickers = true;
            VehicleChoices.Clear();
            // Typed goes first in each picker and is also the fallback selection when no list
            // entry matches the voucher.
            VehicleChoices.Add(VehicleChoice.Typed);
            foreach (var v in vehicles)
            {
                VehicleChoices.Add(new VehicleChoice(v));
            }

            DriverChoices.Clear();
            DriverChoices.Add(DriverChoice.Typed);
            foreach (var d in drivers)
            {
                DriverChoices.Add(new DriverChoice(d));
            }

            _dispatchVoucherId = voucher.Id;
            DispatchTitle = $"Dispatch - {voucher.VoucherNumber} ({order.PartyName})";
            // Example: a voucher with no delivery status matches no option, so the first status
            // option is shown.
            DispatchStatus = StatusOptions.FirstOrDefault(s => s.Value == voucher.DeliveryStatus) ?? StatusOptions[0];
            ExpectedDeliveryDate = ToDto(voucher.ExpectedDeliveryDate);
            DispatchedDate = ToDto(voucher.DispatchedDate);
            DeliveredDate = ToDto(voucher.DeliveredDate);
            VehicleNumber = voucher.DeliveryVehicleNumber;
            DriverName = voucher.DriverName;
            DriverPhone = voucher.DriverPhoneNumber;
            GpsTrackingId = voucher.GpsTrackingId;
            CourierName = voucher.CourierName;
            TrackingNumber = voucher.TrackingNumber;
            DeliveryNotes = voucher.DeliveryNotes;
            // A vehicle is matched on registration number, ignoring case, so a stored "mh12ab1234"
            // selects the entry registered as "MH12AB1234"; with no match the picker shows Typed
            // and the stored text stays in VehicleNumber.
            SelectedVehicle = VehicleChoices.FirstOrDefault(c => c.Vehicle is not null
                && string.Equals(c.Vehicle.RegistrationNumber, voucher.DeliveryVehicleNumber, StringComparison.OrdinalIgnoreCase)) ?? VehicleChoice.Typed;
            SelectedDriver = DriverChoices.FirstOrDefault(c => c.Driver is not null
                && string.Equals(c.Driver.Name, voucher.DriverName, StringComparison.OrdinalIgnoreCase)) ?? DriverChoice.Typed;
            _syncingPickers = false;

            // Payment summary (already-received amounts and UTR ledger).
            await LoadPaymentAsync(companyId);

            // The editor is shown only after every field and the payment panel are filled.
            IsDispatchOpen = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not open the order: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
        finally
        {
            // Also reset on failure, so later user picks still trigger the autofill handlers.
            _syncingPickers = false;
            IsLoading = false;
        }
    }

    private async Task LoadPaymentAsync(Guid companyId)
    {
        try
        {
            // Fetches received amounts, balance due and the list of recorded payments for the
            // order in the editor.
            var summary = await ElraTro.Desktop.Client.ErpApi.GetAsync<OrderPaymentSummaryDto>(
                _client.HttpClient, $"api/v1/companies/{companyId}/sales-orders/{_dispatchVoucherId}/payment");
            Payment = summary;
            Payments.Clear();
            foreach (var payment in Payment.Payments)
            {
                Payments.Add(payment);
            }
            // Prefills the next receipt with what is still owed: a balance due of 1500 gives 1500,
            // while an overpaid balance of -200 gives 0.
            UpiAmount = Math.Max(0, Payment.BalanceDue);
            UpiUtr = null;
        }
        catch
        {
            // Payment tracking is optional - the dispatch still works without it.
            Payment = null;
            // Clearing Payment hides the panel through HasPayment.
            Payments.Clear();
        }
        // Placed after the try/catch so HasPayments is refreshed on both the success and the
        // failure path.
        OnPropertyChanged(nameof(HasPayments));
    }

    [RelayCommand]
    public void CloseDispatch()
    {
        IsDispatchOpen = false;
    }

    [RelayCommand]
    public async Task SaveDispatchAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty || _dispatchVoucherId == Guid.Empty)
        {
            return;
        }

        DispatchError = null;

        // Null when no status option is selected; the command then carries a null status.
        var status = DispatchStatus?.Value;
        var dispatchedDate = ToDate(DispatchedDate);
        var deliveredDate = ToDate(DeliveredDate);

        // Date and status stay in step: Dispatched / Out for Delivery sets today's
        // dispatch date when blank; Delivered sets today's delivery date when blank.
        if (dispatchedDate is null && status is DeliveryStatus.Dispatched or DeliveryStatus.OutForDelivery)
        {
            // Example: the status is Dispatched and the date is blank, so the dispatch date
            // becomes today.
            dispatchedDate = DateOnly.FromDateTime(DateTime.Today);
        }
        if (deliveredDate is null && status == DeliveryStatus.Delivered)
        {
            deliveredDate = DateOnly.FromDateTime(DateTime.Today);
        }
        // Checked after the defaults are applied and only when both dates exist. A dispatch date
        // of the 10th with a delivery date of the 8th stops here and nothing is sent; a blank
        // dispatch date skips the check.
        if (dispatchedDate is { } dd && deliveredDate is { } del && del < dd)
        {
            DispatchError = "Delivered On cannot be earlier than Dispatched On.";
            return;
        }

        // Blank text fields become null and the rest are trimmed, the vehicle number is sent
        // uppercased, and the vehicle and driver ids are null unless the picked entry carries a
        // vehicle or driver.
        var command = new BranoRel.Application.Features.Vouchers.Commands.UpdateVoucherDeliveryCommand(
            companyId,
            _dispatchVoucherId,
            status,
            Blank(TrackingNumber),
            Blank(CourierName),
            ToDate(ExpectedDeliveryDate),
            dispatchedDate,
            deliveredDate,
            Blank(DeliveryNotes),
            Blank(VehicleNumber)?.ToUpperInvariant(),
            Blank(DriverName),
            Blank(DriverPhone),
            Blank(GpsTrackingId),
            SelectedVehicle?.Vehicle?.Id,
            SelectedDriver?.Driver?.Id);

        IsLoading = true;
        try
        {
            await _client.Vouchers.UpdateDeliveryAsync(companyId, _dispatchVoucherId, command);
            // The editor closes only after a successful save; on failure it stays open and shows
            // DispatchError.
            IsDispatchOpen = false;
            StatusMessage = "Dispatch details saved - the customer sees the update in their orders.";
            await LoadOrdersAsync();
        }
        catch (Exception ex)
        {
            DispatchError = ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task RecordUpiPaymentAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty || _dispatchVoucherId == Guid.Empty)
        {
            return;
        }

        // Zero or negative amounts are rejected locally before any request is made.
        if (UpiAmount <= 0)
        {
            DispatchError = "Enter the amount received.";
            return;
        }

        DispatchError = null;
        IsLoading = true;
        try
        {
            // The amount is rounded to two places away from zero (10.005 becomes 10.01), and a
            // blank UTR is sent as null; the response is the updated summary, which replaces the
            // panel contents.
            var summary = await ElraTro.Desktop.Client.ErpApi.PostAsync<OrderPaymentSummaryDto>(
                _client.HttpClient,
                $"api/v1/companies/{companyId}/sales-orders/{_dispatchVoucherId}/payments/upi",
                new RecordUpiPaymentRequest(Math.Round(UpiAmount, 2, MidpointRounding.AwayFromZero), Blank(UpiUtr)));
            Payment = summary;
            Payments.Clear();
            foreach (var payment in Payment.Payments)
            {
                Payments.Add(payment);
            }
            OnPropertyChanged(nameof(HasPayments));
            // Prefills the remaining balance for the next receipt, clamped at zero as in
            // LoadPaymentAsync.
            UpiAmount = Math.Max(0, Payment.BalanceDue);
            UpiUtr = null;
            StatusMessage = "UPI payment recorded - it is confirmed in Bank Reconciliation once the bank statement shows it.";
        }
        catch (Exception ex)
        {
            DispatchError = ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Turns a date into midnight of that day; the DateTime has unspecified kind, so the offset is
    /// the machine's local offset.
    /// </summary>
    private static DateTimeOffset? ToDto(DateOnly? d) => d is { } x ? new DateTimeOffset(x.ToDateTime(TimeOnly.MinValue)) : null;
    /// <summary>
    /// Takes the calendar date of the offset's own clock time, with no time-zone conversion.
    /// </summary>
    private static DateOnly? ToDate(DateTimeOffset? d) => d is { } x ? DateOnly.FromDateTime(x.Date) : null;
    /// <summary>
    /// Example: "  AB  " becomes "AB", while null, empty or whitespace-only input becomes null.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // --------------------------------------------------------------------
    // Credit-limit policy (company-wide)
    // --------------------------------------------------------------------

    public bool CanChangeSalesOrderSettings => IsSalesOrderSettingsLoaded && !IsSavingSalesOrderSettings;

    /// <summary>
    /// Shared by the load (GET) and save (PUT) of the credit-limit policy.
    /// </summary>
    private string SalesOrderSettingsUrl(Guid companyId)
        => $"api/v1/companies/{companyId}/vouchers/sales-order-settings";

    /// <summary>
    /// Called unawaited from LoadOrdersAsync. Success marks the policy as loaded, which enables the
    /// switch; failure clears that flag, so the switch cannot be changed until a later load
    /// succeeds.
    /// </summary>
    public async Task LoadSalesOrderSettingsAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            return;
        }

        try
        {
            var settings = await ElraTro.Desktop.Client.ErpApi.GetAsync<SalesOrderSettings>(
                _client.HttpClient, SalesOrderSettingsUrl(companyId));
            ApplySalesOrderSettings(settings.StrictCreditLimitEnforcement);
            IsSalesOrderSettingsLoaded = true;
        }
        catch (Exception ex)
        {
            IsSalesOrderSettingsLoaded = false;
            ErrorMessage = "Could not load the credit limit policy: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
    }

    /// <summary>
    /// Raises _applyingSalesOrderSettings around the assignment so
    /// OnStrictCreditLimitEnforcementChanged treats a value from the server as data rather than a
    /// user toggle, and does not PUT it back.
    /// </summary>
    private void ApplySalesOrderSettings(bool strict)
    {
        _applyingSalesOrderSettings = true;
        try
        {
            StrictCreditLimitEnforcement = strict;
        }
        finally
        {
            _applyingSalesOrderSettings = false;
        }
    }

    /// <summary>
    /// Called only from the change handler, with the value the user just switched to.
    /// </summary>
    private async Task SaveSalesOrderSettingsAsync(bool strict)
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            return;
        }

        IsSavingSalesOrderSettings = true;
        ErrorMessage = null;
        try
        {
            var settings = await ElraTro.Desktop.Client.ErpApi.PutAsync<SalesOrderSettings>(
                _client.HttpClient,
                SalesOrderSettingsUrl(companyId),
                new SalesOrderSettingsRequest(strict));
            // Applies the value the server returned, which is what the switch then shows.
            ApplySalesOrderSettings(settings.StrictCreditLimitEnforcement);
            StatusMessage = "Credit limit policy updated.";
        }
        catch (Exception ex)
        {
            // Revert the switch so it shows the last saved state.
            ApplySalesOrderSettings(!strict);
            ErrorMessage = "Could not change the credit limit policy: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
        finally
        {
            IsSavingSalesOrderSettings = false;
        }
    }

    [ObservableProperty] private bool _strictCreditLimitEnforcement;
    [ObservableProperty] private bool _isSalesOrderSettingsLoaded;
    [ObservableProperty] private bool _isSavingSalesOrderSettings;
    /// <summary>
    /// True only while ApplySalesOrderSettings is assigning StrictCreditLimitEnforcement.
    /// </summary>
    private bool _applyingSalesOrderSettings;

    private sealed record SalesOrderSettings(bool StrictCreditLimitEnforcement);
    private sealed record SalesOrderSettingsRequest(bool StrictCreditLimitEnforcement);

    /// <summary>
    /// Autofill for a user-picked vehicle: the registration always replaces VehicleNumber; the
    /// tracking URL fills GpsTrackingId only when that field is blank and the vehicle has GPS; and
    /// the vehicle's default driver is picked only if no real driver is selected yet. If that
    /// default driver is not in DriverChoices, the current selection is kept.
    /// </summary>
    partial void OnSelectedVehicleChanged(VehicleChoice? value)
    {
        if (_syncingPickers || value?.Vehicle is null)
        {
            return;
        }
        VehicleNumber = value.Vehicle.RegistrationNumber;
        if (value.Vehicle.GpsEnabled && string.IsNullOrWhiteSpace(GpsTrackingId))
        {
            GpsTrackingId = value.Vehicle.TrackingUrl;
        }
        if (SelectedDriver?.Driver is null && value.Vehicle.DefaultDriverId is { } driverId)
        {
            SelectedDriver = DriverChoices.FirstOrDefault(c => c.Driver?.Id == driverId) ?? SelectedDriver;
        }
    }

    /// <summary>
    /// The name always replaces DriverName, but DriverPhone changes only when the driver has a
    /// non-blank phone number, so a typed number survives picking a driver who has none.
    /// </summary>
    partial void OnSelectedDriverChanged(DriverChoice? value)
    {
        if (_syncingPickers || value?.Driver is null)
        {
            return;
        }
        DriverName = value.Driver.Name;
        if (!string.IsNullOrWhiteSpace(value.Driver.PhoneNumber))
        {
            DriverPhone = value.Driver.PhoneNumber;
        }
    }

    partial void OnPaymentChanged(OrderPaymentSummaryDto? value) => OnPropertyChanged(nameof(HasPayment));

    /// <summary>
    /// Saves only real user toggles after the policy has loaded; changes made by
    /// ApplySalesOrderSettings, or made before loading, are ignored.
    /// </summary>
    partial void OnStrictCreditLimitEnforcementChanged(bool value)
    {
        if (_applyingSalesOrderSettings || !IsSalesOrderSettingsLoaded)
        {
            return;
        }
        _ = SaveSalesOrderSettingsAsync(value);
    }
    /// <summary>
    /// CanChangeSalesOrderSettings depends on both flags, so each flag's change handler raises it.
    /// </summary>
    partial void OnIsSalesOrderSettingsLoadedChanged(bool value) => OnPropertyChanged(nameof(CanChangeSalesOrderSettings));
    partial void OnIsSavingSalesOrderSettingsChanged(bool value) => OnPropertyChanged(nameof(CanChangeSalesOrderSettings));

    /// <summary>
    /// Ten columns, in the same order as the row arrays built in ExportAsync; a change to one needs
    /// the same change to the other.
    /// </summary>
    private static readonly string[] ExportHeaders =
    [
        "Order #", "Date", "Customer / Party", "Items", "Total Amount",
        "Delivery", "Vehicle", "Driver", "Expected", "Narration"
    ];

    /// <summary>
    /// Each order becomes one row, with null text shown as empty strings. ToList takes a snapshot
    /// of Orders at call time, and the summary lines give the order count (N0) and the sum of
    /// TotalAmount (N2). Progress and errors are routed back into StatusMessage and ErrorMessage.
    /// </summary>
    private Task ExportAsync(ReportFiles.Kind kind) => ScreenExport.RunAsync(
        kind, "Pending Sales Orders", $"As of {DateTime.Today:dd-MMM-yyyy}",
        ExportHeaders,
        Orders.Select(o => new object[]
        {
            o.VoucherNumber, o.VoucherDate, o.PartyName, o.ItemCount, o.TotalAmount,
            o.DeliveryStatus?.ToString() ?? string.Empty,
            o.DeliveryVehicleNumber ?? string.Empty,
            o.DriverName ?? string.Empty, o.ExpectedDeliveryDate,
            o.Narration ?? string.Empty
        }).ToList(),
        s => StatusMessage = s, e => ErrorMessage = e,
        ("Orders", Orders.Count.ToString("N0")),
        ("Total", Orders.Sum(o => o.TotalAmount).ToString("N2")));

    /// <summary>
    /// The CSV, Excel and print commands differ only in the output kind passed to ExportAsync.
    /// </summary>
    [RelayCommand] private Task ExportCsvAsync() => ExportAsync(ReportFiles.Kind.Csv);
    [RelayCommand] private Task ExportExcelAsync() => ExportAsync(ReportFiles.Kind.Excel);
    [RelayCommand] private Task PrintListAsync() => ExportAsync(ReportFiles.Kind.Print);
}

/*
 * Drives the cashier shift screen for the company whose id is stored under "ActiveCompanyId" in
 * settings, using the client's PosShifts API for all reads and writes. RefreshAsync loads the
 * active shift, the shift history, today's day-close summary and the day-close history into
 * bindable properties and collections. The start, close and day-close commands each send one
 * request built from form fields, re-run RefreshAsync, then replace the status text with their own
 * outcome. Every command wraps its work in IsLoading and reports failures through StatusMessage
 * rather than throwing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Entities.Pos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class CashierShiftsViewModel : ViewModelBase
{
    /// <summary>
    /// Every server call in this class goes through the PosShifts member of this client.
    /// </summary>
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    /// <summary>
    /// RefreshAsync sets HasActiveShift from this value, while StartShiftAsync sets both fields
    /// itself before refreshing.
    /// </summary>
    [ObservableProperty]
    private CashierShiftDto? _activeShift;

    [ObservableProperty]
    private bool _hasActiveShift;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    // Shift Start Form
    [ObservableProperty]
    private string _startShiftName = "Morning Shift";

    [ObservableProperty]
    private string _startCounterNumber = "Counter-1";

    [ObservableProperty]
    private string _startCashierName = "Cashier";

    /// <summary>
    /// Sent unchanged as OpeningFloat when a shift is started.
    /// </summary>
    [ObservableProperty]
    private decimal _startOpeningFloat = 1000;

    // Cash Counting Inputs for closing active shift
    [ObservableProperty] private int _notes2000;
    /// <summary>
    /// Each field is a count of pieces, not an amount; CalculateCountedCash multiplies it by its
    /// face value.
    /// </summary>
    [ObservableProperty] private int _notes500;
    [ObservableProperty] private int _notes200;
    [ObservableProperty] private int _notes100;
    [ObservableProperty] private int _notes50;
    [ObservableProperty] private int _notes20;
    [ObservableProperty] private int _notes10;
    [ObservableProperty] private int _notes5;
    [ObservableProperty] private int _coins2;
    [ObservableProperty] private int _coins1;

    /// <summary>
    /// CloseActiveShiftAsync recalculates this from the counts before sending, so a value entered
    /// directly is replaced.
    /// </summary>
    [ObservableProperty]
    private decimal _countedActualCash;

    [ObservableProperty]
    private string _supervisorName = string.Empty;

    [ObservableProperty]
    private string _closingRemarks = string.Empty;

    // Daily End-of-Day Summary & Handover Properties
    [ObservableProperty]
    private DayCloseSummaryDto? _dayCloseSummary;

    [ObservableProperty]
    private string _dayCloseClosedBy = "Manager";

    /// <summary>
    /// A refresh that returns a summary overwrites this with the summary's TotalActualCash,
    /// discarding any edit; a null summary leaves the previous value.
    /// </summary>
    [ObservableProperty]
    private decimal _dayCloseHandover;

    /// <summary>
    /// No refresh touches this, so it keeps whatever the user last entered.
    /// </summary>
    [ObservableProperty]
    private decimal _dayCloseCarriedForward;

    [ObservableProperty]
    private string _dayCloseRemarks = string.Empty;

    /// <summary>
    /// Both collections are cleared and refilled on each refresh, ordered newest first.
    /// </summary>
    public ObservableCollection<CashierShiftDto> RecentShifts { get; } = new();
    public ObservableCollection<CashDayCloseDto> DayCloseHistory { get; } = new();

    /// <summary>
    /// Close only raises this event; what closing means is left to subscribers.
    /// </summary>
    public event Action? RequestClose;

    public CashierShiftsViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    public async Task InitializeAsync()
    {
        await RefreshAsync();
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Refresh reports a missing or empty company id in the status text, whereas the other
        // commands return silently.
        var companyId = _settings.Get<Guid?>("ActiveCompanyId", (Guid?)null);
        if (companyId == null || companyId == Guid.Empty)
        {
            StatusMessage = "No active company selected.";
            return;
        }

        try
        {
            IsLoading = true;
            StatusMessage = "Loading cashier shifts & daily register...";

            // 1. Get Active Shift
            var active = await _client.PosShifts.GetActiveShiftAsync(companyId.Value);
            ActiveShift = active;
            HasActiveShift = ActiveShift != null;

            // 2. Get Shift History
            RecentShifts.Clear();
            // The list was cleared before this await, so a failed fetch leaves it empty rather
            // than stale.
            var shifts = await _client.PosShifts.GetShiftsAsync(companyId.Value);
            foreach (var s in shifts.OrderByDescending(x => x.OpenedAtUtc))
            {
                RecentShifts.Add(s);
            }

            // 3. Get Daily Summary & Register History
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Today is taken from the local clock, and the day-close request uses the same date.
            var summary = await _client.PosShifts.GetDayCloseSummaryAsync(companyId.Value, today);
            DayCloseSummary = summary;

            if (DayCloseSummary != null)
            {
                // Default suggest handing over the full total actual cash
                DayCloseHandover = DayCloseSummary.TotalActualCash;
            }

            DayCloseHistory.Clear();
            var history = await _client.PosShifts.GetDayCloseHistoryAsync(companyId.Value);
            foreach (var h in history.OrderByDescending(x => x.ClosedAtUtc))
            {
                DayCloseHistory.Add(h);
            }

            // Callers such as StartShiftAsync overwrite this text after the refresh returns.
            StatusMessage = HasActiveShift
                ? $"Active shift #{ActiveShift!.ShiftNumber} is running."
                : "No active shift. You can start a new shift below.";
        }
        catch (Exception ex)
        {
            // Properties already assigned before the failing call keep their new values; for
            // example, ActiveShift stays updated if the history fetch throws.
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // When called from another command this resets IsLoading before that command finishes;
            // the caller's own finally sets it false again.
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task StartShiftAsync()
    {
        var companyId = _settings.Get<Guid?>("ActiveCompanyId", (Guid?)null);
        if (companyId == null || companyId == Guid.Empty) return;

        try
        {
            IsLoading = true;
            StatusMessage = "Starting new shift...";

            var req = new StartShiftRequest(
                Date: DateOnly.FromDateTime(DateTime.Today),
                ShiftName: StartShiftName,
                CounterNumber: StartCounterNumber,
                CashierName: StartCashierName,
                OpeningFloat: StartOpeningFloat);

            var created = await _client.PosShifts.StartShiftAsync(companyId.Value, req);
            ActiveShift = created;
            // Set directly so the state is correct even though the following refresh reloads it
            // from the server.
            HasActiveShift = true;

            await RefreshAsync();
            // Placed after the refresh so this message is not replaced by the refresh's own status
            // text.
            StatusMessage = $"Shift #{created.ShiftNumber} successfully started!";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to start shift: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    public void CalculateCountedCash()
    {
        // Example: Notes500 = 2 and Coins2 = 3 give 2 × 500 + 3 × 2 = 1006.
        CountedActualCash =
            Notes2000 * 2000m +
            Notes500 * 500m +
            Notes200 * 200m +
            Notes100 * 100m +
            Notes50 * 50m +
            Notes20 * 20m +
            Notes10 * 10m +
            Notes5 * 5m +
            Coins2 * 2m +
            Coins1 * 1m;
    }

    [RelayCommand]
    public async Task CloseActiveShiftAsync()
    {
        // With no active shift there is nothing to close, and no message is shown.
        if (ActiveShift == null) return;
        var companyId = _settings.Get<Guid?>("ActiveCompanyId", (Guid?)null);
        if (companyId == null || companyId == Guid.Empty) return;

        // Runs before the request is built so ActualCash matches the denomination counts sent with
        // it.
        CalculateCountedCash();

        try
        {
            IsLoading = true;
            StatusMessage = "Closing shift & validating physical cash count...";

            var req = new CloseShiftRequest(
                ActualCash: CountedActualCash,
                Notes2000: Notes2000,
                Notes500: Notes500,
                Notes200: Notes200,
                Notes100: Notes100,
                Notes50: Notes50,
                Notes20: Notes20,
                Notes10: Notes10,
                Notes5: Notes5,
                Coins2: Coins2,
                Coins1: Coins1,
                SupervisorName: SupervisorName,
                ClosingRemarks: ClosingRemarks);

            var closed = await _client.PosShifts.CloseShiftAsync(companyId.Value, ActiveShift.Id, req);
            decimal diff = closed.Difference;
            // Zero reads as a match; otherwise the server's difference is shown with two decimals,
            // e.g. 12.5 becomes "Difference: ₹12.50".
            string diffMsg = diff == 0 ? "Perfect cash match!" : $"Difference: ₹{diff:N2}";

            // The closed shift's number and difference are captured before refreshing, because the
            // refresh replaces ActiveShift.
            await RefreshAsync();
            StatusMessage = $"Shift #{closed.ShiftNumber} closed. {diffMsg}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to close shift: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task ExecuteDayCloseAsync()
    {
        var companyId = _settings.Get<Guid?>("ActiveCompanyId", (Guid?)null);
        if (companyId == null || companyId == Guid.Empty) return;

        try
        {
            IsLoading = true;
            StatusMessage = "Executing End of Day close...";

            // The arguments are positional: date, closed-by name, handover, carried-forward
            // amount, then remarks.
            var req = new ExecuteDayCloseRequest(
                DateOnly.FromDateTime(DateTime.Today),
                DayCloseClosedBy,
                DayCloseHandover,
                DayCloseCarriedForward,
                DayCloseRemarks);

            var result = await _client.PosShifts.ExecuteDayCloseAsync(companyId.Value, req);
            // Reloads the summary and history, which also resets DayCloseHandover from the new
            // summary.
            await RefreshAsync();
            StatusMessage = $"Day Close #{result.DayCloseNumber} executed successfully!";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to execute day close: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();
}

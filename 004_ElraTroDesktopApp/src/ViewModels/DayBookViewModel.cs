/*
 * Backs a day book screen that lists vouchers for the active company, filtered by date range and
 * optional voucher type and fetched 50 per page through the client. Changing a filter resets to
 * page one and reloads, and a version counter makes sure only the newest load's result reaches the
 * grid. Cancel and delete go through WithApprovalAsync, which opens the manager approval dialog
 * when the server demands approval and then retries the call once. Opening, editing, copying and
 * printing a voucher are only raised as events for the host to act on. Keyboard shortcuts and
 * exports both work on the page that is currently loaded.
 */
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Vouchers.Dtos;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ElraTro.Desktop.App.ViewModels;

public partial class DayBookViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    /// <summary>
    /// Holds only the current page, rebuilt on each successful load; the page total, row count and
    /// exports are all taken from it.
    /// </summary>
    public ObservableCollection<VoucherListItemDto> Vouchers { get; } = new();
    public ObservableCollection<VoucherTypeDto> VoucherTypes { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;
    /// <summary>
    /// Both dates start at today's local date, so the first load shows a single day.
    /// </summary>
    [ObservableProperty] private DateTimeOffset _fromDate = new DateTimeOffset(DateTime.Today);
    [ObservableProperty] private DateTimeOffset _toDate = new DateTimeOffset(DateTime.Today);
    /// <summary>
    /// Null means no type filter, so a null Id is sent and all types are returned.
    /// </summary>
    [ObservableProperty] private VoucherTypeDto? _selectedVoucherType;
    [ObservableProperty] private VoucherListItemDto? _selectedVoucher;
    [ObservableProperty] private int _currentPage = 1;
    /// <summary>
    /// A load never leaves this below 1, which keeps the bounds used by the Next and Previous
    /// commands valid.
    /// </summary>
    [ObservableProperty] private int _totalPages = 1;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private decimal _totalAmount;

    // Bumped on every load. A slow, older request can finish after a newer
    // one; without this its stale result would overwrite the grid.
    private int _loadVersion;

    /// <summary>
    /// Each event fires only if something subscribes; with no handler these commands do nothing.
    /// </summary>
    public event Action? RequestNewVoucher;
    public event Action<Guid>? RequestEditVoucher;
    public event Action<Guid>? RequestPrintVoucher;
    public event Action<Guid>? RequestCopyVoucher;

    /// <summary>
    /// The toolkit's generated setter calls these hooks after the value changes, so editing any of
    /// the three filters reloads the list.
    /// </summary>
    partial void OnFromDateChanged(DateTimeOffset value) => ReloadForFilter();

    partial void OnToDateChanged(DateTimeOffset value) => ReloadForFilter();

    partial void OnSelectedVoucherTypeChanged(VoucherTypeDto? value) => ReloadForFilter();

    private void ReloadForFilter()
    {
        // Ignore filter changes until voucher types or vouchers have loaded.
        if (VoucherTypes.Count == 0 && Vouchers.Count == 0)
        {
            return;
        }

        // The new filter may match fewer pages; for example, staying on page 4 after narrowing to
        // 2 pages would ask for an empty page.
        CurrentPage = 1;
        // Not awaited; LoadVouchersAsync catches its own exceptions and reports them through
        // ErrorMessage.
        _ = LoadVouchersAsync();
    }

    /// <summary>
    /// MinValue means the delete is not armed; it is so far in the past that the first Del press
    /// always arms instead of deleting.
    /// </summary>
    private DateTime _deleteArmedAt = DateTime.MinValue;

    public DayBookViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    /// <summary>
    /// The setting may hold either a Guid or a string, so it is read as a nullable Guid first and
    /// then parsed as text. Guid.Empty is returned when the setting is missing or unparsable, and
    /// every caller checks for it.
    /// </summary>
    private Guid GetCompanyId()
    {
        var raw = _settings.Get<Guid?>("ActiveCompanyId", null);
        if (raw == null)
        {
            var rawStr = _settings.Get<string>("ActiveCompanyId", null);
            if (rawStr != null && Guid.TryParse(rawStr, out var parsed))
                return parsed;
            return Guid.Empty;
        }
        return raw.Value;
    }

    [RelayCommand]
    public async Task LoadVoucherTypesAsync()
    {
        var companyId = GetCompanyId();
        // Returns quietly here, while LoadVouchersAsync reports a missing company.
        if (companyId == Guid.Empty) return;

        try
        {
            var types = await _client.VoucherTypes.GetAllAsync(companyId);
            // Cleared only after the await succeeds, so a failed call leaves the previous types in
            // place.
            VoucherTypes.Clear();
            foreach (var type in types)
            {
                VoucherTypes.Add(type);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to load voucher types: " + ex.Message;
        }
    }

    [RelayCommand]
    public async Task LoadVouchersAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            ErrorMessage = "No active company selected.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        StatusMessage = null;

        // Tag this request. A slow call can come back after a faster, newer
        // one; without this the stale result would paint over the grid.
        var version = ++_loadVersion;

        try
        {
            // DateOnly.FromDateTime keeps only the calendar date of the offset's clock time and
            // drops the time of day and the offset.
            var from = DateOnly.FromDateTime(FromDate.DateTime);
            var to = DateOnly.FromDateTime(ToDate.DateTime);
            var typeId = SelectedVoucherType?.Id;

            var result = await _client.Vouchers.GetVouchersAsync(
                companyId,
                fromDate: from,
                toDate: to,
                voucherTypeId: typeId,
                page: CurrentPage,
                pageSize: 50);

            // The discarded call still runs its finally block.
            if (version != _loadVersion)
            {
                // A newer request has already won; discard this one.
                return;
            }

            Vouchers.Clear();
            decimal sum = 0;
            foreach (var v in result.Items)
            {
                Vouchers.Add(v);
                // The sum covers this page only; for example, rows of 100 and 250.50 give 350.50
                // even when TotalCount reports more vouchers on other pages.
                sum += v.Amount;
            }
            TotalCount = result.TotalCount;
            // An empty result can report 0 pages; it is shown as one page so the pager reads 1 of
            // 1 and Next stays off.
            TotalPages = result.TotalPages > 0 ? result.TotalPages : 1;
            TotalAmount = sum;
            StatusMessage = $"Loaded {Vouchers.Count} vouchers (Total: {TotalCount})";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Error loading Day Book: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void NewVoucher()
    {
        RequestNewVoucher?.Invoke();
    }

    [RelayCommand]
    public void EditSelectedVoucher()
    {
        if (SelectedVoucher == null) return;
        RequestEditVoucher?.Invoke(SelectedVoucher.Id);
    }

    [RelayCommand]
    public void CopySelectedVoucher()
    {
        if (SelectedVoucher == null) return;
        RequestCopyVoucher?.Invoke(SelectedVoucher.Id);
    }

    [RelayCommand]
    public void PrintSelectedVoucher()
    {
        if (SelectedVoucher == null) return;
        RequestPrintVoucher?.Invoke(SelectedVoucher.Id);
    }

    [RelayCommand]
    public async Task CancelVoucherAsync()
    {
        if (SelectedVoucher == null) return;
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        try
        {
            // Captured before the await so that a selection change during the call does not change
            // which voucher the status names.
            var target = SelectedVoucher;
            // The lambda captures companyId and target, so the retry after approval repeats
            // exactly the same cancel call.
            var done = await WithApprovalAsync(companyId, target.Id,
                () => _client.Vouchers.CancelAsync(companyId, target.Id, "Cancelled from desktop UI"));
            // False only when the manager approval is refused; any other failure throws into the
            // catch below.
            if (!done)
            {
                StatusMessage = "Not cancelled - it needs a manager's approval.";
                return;
            }
            StatusMessage = $"Voucher {target.VoucherNumber} cancelled successfully.";
            // The reload sets IsLoading to false in its own finally block, before this method's
            // finally sets it again.
            await LoadVouchersAsync();
        }
        catch (Exception ex)
        {
            // The text comes from ErpApi.Friendly, whereas approve shows ex.Message directly.
            ErrorMessage = "Failed to cancel voucher: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// An InvoiceEditApprovalRequired answer asks the manager on the spot,
    /// then runs the change once more.
    /// </summary>
    public InvoiceEditApprovalViewModel EditApproval
    {
        // Created on first use. The handler is attached once and turns IsOpen changes into a
        // change notice for IsEditApprovalOpen, which the view binds to.
        get
        {
            if (_editApproval != null)
                return _editApproval;
            _editApproval = new InvoiceEditApprovalViewModel(_client);
            _editApproval.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(InvoiceEditApprovalViewModel.IsOpen))
                    OnPropertyChanged(nameof(IsEditApprovalOpen));
            };
            return _editApproval;
        }
    }

    /// <summary>
    /// False when the dialog has never been created.
    /// </summary>
    public bool IsEditApprovalOpen => _editApproval?.IsOpen == true;
    private InvoiceEditApprovalViewModel? _editApproval;

    /// <summary>
    /// Only exceptions whose error code is InvoiceEditApprovalRequired are caught here; any other
    /// error passes to the caller's catch. The retry happens once, and an error from it, even the
    /// same code, also propagates.
    /// </summary>
    private async Task<bool> WithApprovalAsync(Guid companyId, Guid voucherId, Func<Task> change)
    {
        try
        {
            await change();
            return true;
        }
        catch (Exception ex) when (ElraTro.Desktop.Client.ErpApi.ErrorCode(ex)
                                   == "InvoiceEditApprovalRequired")
        {
            // Stop the action busy state while the manager dialog owns the
            // screen; re-enable it for the retry.
            IsLoading = false;
            // Reading EditApproval here creates the dialog view model when it is first needed.
            if (!await EditApproval.RequestAsync(companyId, voucherId))
            {
                return false;
            }
            IsLoading = true;
            await change();
            return true;
        }
    }

    [RelayCommand]
    public async Task ApproveVoucherAsync()
    {
        if (SelectedVoucher == null) return;
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        try
        {
            var target = SelectedVoucher;
            // No approval wrapper here, so an approval-required error from approve ends in the
            // catch below.
            await _client.Vouchers.ApproveAsync(companyId, target.Id);
            // The selection is captured before awaiting, as in cancel and delete, so the status
            // reports the voucher actually approved.
            StatusMessage = $"Voucher {target.VoucherNumber} approved successfully.";
            await LoadVouchersAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to approve voucher: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task DeleteVoucherAsync()
    {
        if (SelectedVoucher == null) return;
        var voucherToDelete = SelectedVoucher;
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        try
        {
            var done = await WithApprovalAsync(companyId, voucherToDelete.Id,
                () => _client.Vouchers.DeleteAsync(companyId, voucherToDelete.Id));
            if (!done)
            {
                StatusMessage = "Not deleted - it needs a manager's approval.";
                return;
            }
            StatusMessage = $"Voucher {voucherToDelete.VoucherNumber} moved to Recycle Bin.";
            // Drops the row at once and clears the selection so that no command can target the
            // deleted voucher; the reload then rebuilds the page from the server.
            Vouchers.Remove(voucherToDelete);
            SelectedVoucher = null;
            await LoadVouchersAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to delete voucher: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task NextPageAsync()
    {
        // The bound comes from the TotalPages of the last load.
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            await LoadVouchersAsync();
        }
    }

    [RelayCommand]
    public async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadVouchersAsync();
        }
    }

    public bool HandleKey(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers, bool inTextInput)
    {
        // While the approval dialog is open it gets every key first. F1 to F24 are swallowed even
        // when the dialog ignores them (&& binds tighter than ||), so the screen's function keys
        // cannot fire behind the dialog. The method returns true when it handles the key.
        if (IsEditApprovalOpen)
            return EditApproval.HandleKey(key) || key >= Avalonia.Input.Key.F1 && key <= Avalonia.Input.Key.F24;

        // Checked before the modifier filter; only Alt on its own counts, so Ctrl+Alt+C is not
        // handled.
        if (modifiers == Avalonia.Input.KeyModifiers.Alt && key == Avalonia.Input.Key.C)
        {
            CopySelectedVoucher();
            return true;
        }
        if (modifiers != Avalonia.Input.KeyModifiers.None) return false;

        switch (key)
        {
            case Avalonia.Input.Key.F4: NewVoucher(); return true;
            // The async commands are fired without awaiting; their failures reach ErrorMessage.
            case Avalonia.Input.Key.F5: _ = LoadVouchersAsync(); return true;
            case Avalonia.Input.Key.F8: PrintSelectedVoucher(); return true;
            case Avalonia.Input.Key.F10: _ = ApproveVoucherAsync(); return true;
            // These guards leave PageUp, PageDown, Enter and Delete to a focused text box.
            case Avalonia.Input.Key.PageDown when !inTextInput: _ = NextPageAsync(); return true;
            case Avalonia.Input.Key.PageUp when !inTextInput: _ = PreviousPageAsync(); return true;
            case Avalonia.Input.Key.Enter when !inTextInput: EditSelectedVoucher(); return true;
            case Avalonia.Input.Key.Delete when !inTextInput:
                // Two-step confirm: only a Del right after an earlier Del
                // (within 3 seconds) actually deletes.
                if ((DateTime.Now - _deleteArmedAt).TotalSeconds <= 3)
                {
                    // Example: a Del at 10:00:00 arms and one at 10:00:02 deletes and disarms,
                    // while a press at 10:00:05 would only arm again. With no selection,
                    // DeleteVoucherAsync returns at once, so the second press just disarms.
                    _deleteArmedAt = DateTime.MinValue;
                    _ = DeleteVoucherAsync();
                }
                else
                {
                    _deleteArmedAt = DateTime.Now;
                    StatusMessage = "Press Del again within 3 seconds to delete the selected voucher.";
                }
                return true;
        }
        return false;
    }

    /// <summary>
    /// Snapshot the loaded vouchers into a file, or print them.
    /// One row per voucher — columns follow what the day book shows on screen.
    /// </summary>
    private Task ExportAsync(ReportFiles.Kind kind)
    {
        // Rows come from the loaded page only, in the same order as ExportHeaders. Null party
        // names and narrations become empty strings, and the status is written as text.
        var rows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Vouchers, v => new object?[]
        {
            v.VoucherDate,
            v.PartyName ?? string.Empty,
            v.VoucherTypeName,
            v.VoucherNumber,
            v.Amount,
            v.Status.ToString(),
            v.Narration ?? string.Empty
        }));

        var title = SelectedVoucherType != null ? $"Day Book - {SelectedVoucherType.Name}" : "Day Book";
        var period = ScreenExport.Period(FromDate, ToDate);

        // The two callbacks send progress and failure text to this screen's messages. The summary
        // formats the page's row count and TotalAmount with the current culture.
        return ScreenExport.RunAsync(kind, title, period, ExportHeaders, rows,
            s => StatusMessage = s, e => ErrorMessage = e,
            summary: new[]
            {
                ("Vouchers", Vouchers.Count.ToString("N0")),
                ("Total", TotalAmount.ToString("N2"))
            });
    }

    // RelayCommand strips the "Async" suffix, so the XAML binds
    // ExportCsvCommand and ExportExcelCommand.

    [RelayCommand]
    private Task ExportCsvAsync() => ExportAsync(ReportFiles.Kind.Csv);

    [RelayCommand]
    private Task ExportExcelAsync() => ExportAsync(ReportFiles.Kind.Excel);

    /// <summary>
    /// Printing uses the same export path with the Print kind.
    /// </summary>
    [RelayCommand]
    private Task PrintListAsync() => ExportAsync(ReportFiles.Kind.Print);

    /// <summary>
    /// Seven columns, whose order must match the row arrays built in ExportAsync.
    /// </summary>
    private static readonly string[] ExportHeaders =
    {
        "Date", "Particulars", "Vch Type", "Vch No.", "Amount", "Status", "Narration"
    };
}

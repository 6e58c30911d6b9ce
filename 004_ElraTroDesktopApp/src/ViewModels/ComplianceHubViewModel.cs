/*
 * Drives a tabbed GST and TDS/TCS compliance screen. For the company stored under the
 * ActiveCompanyId setting, the chosen period and, when the company has more than one GSTIN, the
 * chosen GSTIN, it fetches each tab's data through the client's Compliance API and copies it into
 * observable properties and collections the view binds to. Changing the tab, the GSTIN or a period
 * preset runs LoadCurrentTabAsync, which fills the GSTIN picker once per company and then loads
 * the selected tab. A GSTR-1 load also builds an auto-fix plan from the server's exceptions, and
 * every fix path reloads GSTR-1 afterwards. Exports either show server-built JSON in a modal that
 * can be saved, or save downloaded CSV/zip files to disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Client.Services;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Compliance.Dtos;
using BranoRel.Application.Features.Compliance.Gstr1Fix;
using BranoRel.Application.Features.Compliance.Queries;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The GST & compliance hub. Each tab (GSTR-1, GSTR-3B, GSTR-2B reconciliation, TDS/TCS,
/// e-Invoice, e-Way Bill, GST portal session) is loaded for the selected period and GSTIN.
/// </summary>
public partial class ComplianceHubViewModel : ViewModelBase, IKeyboardScreen
{
    /// <summary>
    /// Used for every server call; each call passes the active company id read from settings at the
    /// time of the call.
    /// </summary>
    private readonly IElraTroClient _client;
    /// <summary>
    /// Read on every command for ActiveCompanyId. A missing or empty Guid stops each command before
    /// any server call.
    /// </summary>
    private readonly ISettingsStore _settings;

    public ComplianceHubViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
        // The backing fields are assigned directly, not through the generated properties, so no
        // change notification fires and no load starts while the object is being built.
        var (from, to) = GenericReportViewModel.LastCompletedMonth(DateTime.Today);
        fromDate = DateOnly.FromDateTime(from);
        toDate = DateOnly.FromDateTime(to);
    }

    /// <summary>Global shortcut handler. Enter closes the JSON modal while it is open.</summary>
    public bool HandleKey(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers, bool inTextInput)
    {
        // Only a bare Enter (no modifiers) counts, and only while the modal is open. The
        // inTextInput flag is not consulted. Returning false lets every other key reach the host.
        if (key == Avalonia.Input.Key.Enter && modifiers == Avalonia.Input.KeyModifiers.None && IsJsonModalOpen)
        {
            CloseJsonModal();
            return true;
        }
        return false;
    }

    // --- Header / filters ---
    /// <summary>Fires when the user clicks Close.</summary>
    public event Action? RequestClose;

    /// <summary>Asks the host to open a voucher.</summary>
    public event Action<Guid>? RequestOpenVoucher;

    /// <summary>
    /// Each change runs OnSelectedTabIndexChanged, which starts a load of the newly selected tab.
    /// </summary>
    [ObservableProperty]
    private int selectedTabIndex;

    [ObservableProperty]
    private DateOnly fromDate;

    [ObservableProperty]
    private DateOnly toDate;

    // Bridge the DateOnly period to/from the DatePicker's DateTimeOffset.
    public DateTimeOffset? FromDateOffset
    {
        // The DateTime built here has Unspecified kind, so the DateTimeOffset constructor attaches
        // the machine's local offset.
        get => new DateTimeOffset(FromDate.ToDateTime(TimeOnly.MinValue));
        set
        {
            // A null from a cleared picker is ignored, so FromDate keeps its last value rather
            // than becoming empty.
            if (value is { } v)
            {
                // v.DateTime takes the clock date as shown, ignoring the offset, so the picked
                // calendar day is kept.
                FromDate = DateOnly.FromDateTime(v.DateTime);
                // The generated FromDate setter only notifies FromDate, so the bridged property is
                // raised by hand for the picker to re-read it.
                OnPropertyChanged(nameof(FromDateOffset));
            }
        }
    }

    /// <summary>
    /// Mirrors FromDateOffset for the end of the period, with the same null handling and
    /// local-offset conversion.
    /// </summary>
    public DateTimeOffset? ToDateOffset
    {
        get => new DateTimeOffset(ToDate.ToDateTime(TimeOnly.MinValue));
        set
        {
            if (value is { } v)
            {
                ToDate = DateOnly.FromDateTime(v.DateTime);
                OnPropertyChanged(nameof(ToDateOffset));
            }
        }
    }
    /// <summary>
    /// Shared by every tab and command. Each load or command overwrites it with its own outcome.
    /// </summary>
    [ObservableProperty]
    private string statusMessage = "Ready.";

    /// <summary>
    /// Set true at the start of each server-bound command and cleared in its finally block. A
    /// nested call such as FetchPortalJsonAsync clears it on its own exit.
    /// </summary>
    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// Fire-and-forget. LoadCurrentTabAsync catches its own server errors, so the discarded task
    /// does not hide a failure the user would otherwise see.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        _ = LoadCurrentTabAsync();
    }

    // --- GSTR-1 tab properties ---
    [ObservableProperty]
    private decimal gstr1TotalTaxable;

    [ObservableProperty]
    private decimal gstr1TotalTax;

    [ObservableProperty]
    private int gstr1InvoiceCount;

    [ObservableProperty]
    private decimal gstr1NilRatedValue;

    /// <summary>
    /// Recomputed on every GSTR-1 load from the exception list. AfterGstr1FixAsync reads it after
    /// reloading to decide whether to announce that the return is ready.
    /// </summary>
    [ObservableProperty]
    private bool hasGstr1Exceptions;

    // The last loaded GSTR-1 return.
    Gstr1Dto? _cachedGstr1;

    // GSTR-3B properties
    [ObservableProperty]
    private decimal gstr3bTaxableSupplies;

    [ObservableProperty]
    private decimal gstr3bIgstSupplies;

    [ObservableProperty]
    private decimal gstr3bCgstSupplies;

    [ObservableProperty]
    private decimal gstr3bSgstSupplies;

    [ObservableProperty]
    private decimal gstr3bEligibleItcTotal;

    [ObservableProperty]
    private decimal gstr3bNetTaxPayable;

    [ObservableProperty]
    private decimal gstr3bZeroRatedValue;

    [ObservableProperty]
    private decimal gstr3bNilRatedValue;

    [ObservableProperty]
    private decimal gstr3bExemptInwardValue;

    [ObservableProperty]
    private decimal gstr3bItcIgst;

    [ObservableProperty]
    private decimal gstr3bItcCgst;

    [ObservableProperty]
    private decimal gstr3bItcSgst;

    // Output tax on outward taxable supplies (IGST + CGST + SGST).
    [ObservableProperty]
    private decimal gstr3bTotalOutputTax;

    // The last loaded GSTR-3B return.
    Gstr3bDto? _cachedGstr3b;

    /// <summary>
    /// Each GSTR-1 section list is cleared and refilled on every GSTR-1 load, never merged, so rows
    /// from a previous period or GSTIN do not linger.
    /// </summary>
    public ObservableCollection<Gstr1B2BInvoiceDto> Gstr1B2BList { get; } = new();
    public ObservableCollection<Gstr1B2clInvoiceDto> Gstr1B2clList { get; } = new();
    public ObservableCollection<Gstr1B2csLineDto> Gstr1B2csList { get; } = new();
    public ObservableCollection<Gstr1CdnrNoteDto> Gstr1CdnrList { get; } = new();
    public ObservableCollection<Gstr1DocSummaryLineDto> Gstr1DocSummaryList { get; } = new();
    public ObservableCollection<Gstr1CdnurNoteDto> Gstr1CdnurList { get; } = new();
    public ObservableCollection<Gstr1ExportOrSezInvoiceDto> Gstr1ExportsList { get; } = new();

    /// <summary>
    /// Invoices GSTR-1 can't accept as they stand, built from the server's exception list and
    /// reloaded after every fix.
    /// </summary>
    public ObservableCollection<Gstr1ExceptionRow> Gstr1ExceptionList { get; } = new();

    // The fixes the server suggested for those exceptions, gathered for the Auto-Fix button,
    // and how many changes it would make.
    Gstr1AutoFixPlan _gstr1AutoFix = new(Array.Empty<GstVoucherFixInput>(), Array.Empty<GstItemFixInput>(), Array.Empty<string>());

    /// <summary>
    /// Counts readable change lines, not vouchers. An exception that fixes both place of supply and
    /// GSTIN adds two lines but only one voucher entry.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAutoFixGstr1))]
    private int gstr1AutoFixCount;

    /// <summary>
    /// Re-evaluated whenever Gstr1AutoFixCount changes, through the NotifyPropertyChangedFor
    /// attribute on that field.
    /// </summary>
    public bool CanAutoFixGstr1 => Gstr1AutoFixCount > 0;

    /// <summary>
    /// Filled from the GSTR-3B result's inter-state supplies to unregistered persons. A null
    /// section becomes an empty list.
    /// </summary>
    public ObservableCollection<Gstr3bInterStateSupplyLineDto> Gstr3bInterStateList { get; } = new();

    // --- GSTR-2B tab properties ---
    [ObservableProperty]
    private string gstr2bCsvInput = string.Empty;

    /// <summary>
    /// Total ITC on the books side of the last reconciliation, copied from the server result.
    /// </summary>
    [ObservableProperty]
    private decimal gstr2bBooksItc;

    /// <summary>
    /// Total ITC on the portal side of the last reconciliation, copied from the server result.
    /// </summary>
    [ObservableProperty]
    private decimal gstr2bPortalItc;

    // The company's GSTINs, for the picker above the filter bar.
    public ObservableCollection<string> GstinChoices { get; } = new();

    // Bound two-way to the picker; each entry reads "GSTIN - label".
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGstinPicker))]
    private string? selectedGstinChoice;

    /// <summary>
    /// The company whose GSTINs are in the picker. It starts as Guid.Empty, and an empty company
    /// never reaches EnsureGstinsAsync, so the first real company always loads its GSTINs.
    /// </summary>
    private Guid _gstinsLoadedFor;
    /// <summary>
    /// True while the picker is refilled in code, so the resulting SelectedGstinChoice change does
    /// not start a second load alongside the one already running.
    /// </summary>
    private bool _fillingGstins;

    /// <summary>
    /// With zero or one GSTIN the picker is hidden and ChosenGstin is null, so requests go out
    /// without a GSTIN filter. With more, ChosenGstin is the text before the first space of the
    /// selected entry, which is the GSTIN part of "GSTIN - label".
    /// </summary>
    public bool ShowGstinPicker => GstinChoices.Count > 1;

    /// <summary>The GSTIN picked, or null while there is no choice to make.</summary>
    private string? ChosenGstin => ShowGstinPicker ? SelectedGstinChoice?.Split(' ', 2)[0] : null;

    /// <summary>
    /// Loads the company's GSTINs at most once per company. It runs at the start of every tab load,
    /// so switching company refreshes the picker on the next load.
    /// </summary>
    private async Task EnsureGstinsAsync(Guid companyId)
    {
        if (_gstinsLoadedFor == companyId) return;
        // Marked before the call. If the call throws, the same company is not retried on later
        // loads and the picker stays empty until another company is loaded.
        _gstinsLoadedFor = companyId;
        try
        {
            // Called from LoadCurrentTabAsync before the tab's own request, so ChosenGstin is
            // already settled when that request is built.
            var gstins = await _client.Compliance.GetGstinsAsync(companyId);
            // Set before the collection and selection change so OnSelectedGstinChoiceChanged skips
            // its reload for this programmatic change.
            _fillingGstins = true;
            GstinChoices.Clear();
            foreach (var g in gstins)
                GstinChoices.Add(g.Gstin + " - " + g.Label);
            // The entry flagged as the company's own GSTIN is preferred, otherwise the first
            // entry. An empty list gives null, which clears the selection.
            var primary = gstins.FirstOrDefault(o => o.IsCompanyGstin) ?? gstins.FirstOrDefault();
            SelectedGstinChoice = primary is null ? null : primary.Gstin + " - " + primary.Label;
        }
        catch
        {
            // On failure the picker is emptied, so ShowGstinPicker becomes false and later
            // requests carry no GSTIN.
            _fillingGstins = true;
            GstinChoices.Clear();
            SelectedGstinChoice = null;
        }
        finally
        {
            // Cleared in finally so a user's later pick reloads again. ShowGstinPicker is raised
            // by hand because adding to GstinChoices does not notify that computed property.
            _fillingGstins = false;
            OnPropertyChanged(nameof(ShowGstinPicker));
        }
    }

    /// <summary>
    /// Runs for user picks and for code assignments. Only user picks, while _fillingGstins is
    /// false, start a reload.
    /// </summary>
    partial void OnSelectedGstinChoiceChanged(string? value)
    {
        if (!_fillingGstins) _ = LoadCurrentTabAsync();
    }

    /// <summary>
    /// Ensures exactly one load. Setting a different tab loads through OnSelectedTabIndexChanged
    /// without being awaited, while the same tab would not raise that hook and so is loaded and
    /// awaited here.
    /// </summary>
    public async Task InitializeAsync(int tab = 0)
    {
        if (SelectedTabIndex != tab)
            SelectedTabIndex = tab;
        else
            await LoadCurrentTabAsync();
    }

    /// <summary>
    /// Matched and mismatched lines share one DTO type. They are kept in separate lists so the view
    /// can show them apart.
    /// </summary>
    public ObservableCollection<Gstr2bMatchedLineDto> Gstr2bMatchedList { get; } = new();
    public ObservableCollection<Gstr2bMatchedLineDto> Gstr2bMismatchedList { get; } = new();
    public ObservableCollection<Gstr2bMissingInBooksLineDto> Gstr2bMissingInBooksList { get; } = new();
    public ObservableCollection<Gstr2bMissingInPortalLineDto> Gstr2bMissingInPortalList { get; } = new();

    // --- TDS/TCS tab properties ---
    [ObservableProperty]
    private decimal totalTds;

    [ObservableProperty]
    private decimal totalTcs;

    public ObservableCollection<TdsTcsSectionSummaryDto> TdsSectionsList { get; } = new();
    public ObservableCollection<TdsTcsSectionSummaryDto> TcsSectionsList { get; } = new();
    public ObservableCollection<TdsTcsTransactionDto> TdsTransactionsList { get; } = new();

    // --- E-Invoice & E-Way Bill tab properties ---
    public ObservableCollection<EInvoiceRecordDto> EInvoiceRecords { get; } = new();
    public ObservableCollection<EWayBillRecordDto> EWayBillRecords { get; } = new();

    /// <summary>
    /// Set from the status check and from a successful OTP verification. A failed request or
    /// verification leaves the previous value.
    /// </summary>
    [ObservableProperty]
    private bool isGspConnected;

    [ObservableProperty]
    private string gspOtpInput = string.Empty;

    [ObservableProperty]
    private string gspStatusMessage = "Checking GST Portal session...";

    [ObservableProperty]
    private bool isJsonModalOpen;

    [ObservableProperty]
    private string jsonModalTitle = string.Empty;

    [ObservableProperty]
    private string jsonModalContent = string.Empty;

    /// <summary>
    /// Default name offered by SaveJsonModalAsync. Only the GSTR-1 and GSTR-3B JSON exports change
    /// it, so the e-Invoice JSON viewer saves under whichever name was set last.
    /// </summary>
    private string _jsonModalFileName = "gst-return.json";

    // --- Acknowledge existing e-Invoice (backfill) ---
    [ObservableProperty]
    private bool isAckEInvoiceDialogOpen;

    /// <summary>
    /// Bound in the view. Among the shown members, this field and the other acknowledgement fields
    /// are not read or written by any command.
    /// </summary>
    [ObservableProperty]
    private EInvoiceRecordDto? selectedEInvoiceForAck;

    [ObservableProperty]
    private string ackIrnInput = string.Empty;

    [ObservableProperty]
    private string ackIrnAckNoInput = string.Empty;

    /// <summary>
    /// Gathers the server's suggested fixes (place of supply, GSTIN, item HSN) into one plan,
    /// with a readable line per change for the confirmation dialog.
    /// </summary>
    public static Gstr1AutoFixPlan BuildGstr1AutoFix(IEnumerable<Gstr1ExceptionDto> exceptions)
    {
        // One entry per exception that needs a voucher-level change, in the order the exceptions
        // arrive.
        var vouchers = new List<GstVoucherFixInput>();
        // Keyed by stock item, so an item appearing in several exceptions becomes one update.
        var items = new Dictionary<Guid, GstItemFixInput>();
        // Human-readable lines shown in the confirmation dialog. Their count drives
        // Gstr1AutoFixCount.
        var changes = new List<string>();
        foreach (var exception in exceptions)
        {
            // Exceptions without a server-suggested fix add nothing to the plan.
            var fix = exception.Fix;
            if (fix is null) continue;

            // The state is used only when the server flagged the place of supply as missing or
            // mismatched and also suggested one. A flag without a suggestion leaves it null.
            var state = (fix.NeedsState || fix.StateMismatch) && fix.SuggestedState != null ? fix.SuggestedState : null;
            // Likewise, a GSTIN change needs both the invalid flag and a suggested value.
            var gstin = fix.InvalidGstin && fix.SuggestedGstin != null ? fix.SuggestedGstin : null;
            if (state != null || gstin != null)
            {
                // One voucher entry carries both changes. The last argument records whether the
                // exception names a party ledger.
                vouchers.Add(new GstVoucherFixInput(exception.VoucherId, state, gstin, fix.PartyLedgerId.HasValue));
                if (state != null)
                    changes.Add(exception.VoucherNumber + ": Place of Supply → " + state
                        + (fix.CurrentState != null ? " (was " + fix.CurrentState + ")" : ""));
                if (gstin != null)
                    changes.Add($"{exception.VoucherNumber}: GSTIN {fix.CurrentGstin} → {gstin}");
            }

            // An item shared by several invoices is fixed once.
            foreach (var item in fix.Items.Where(i => i.NeedsHsn && i.SuggestedHsn != null && !items.ContainsKey(i.StockItemId)))
            {
                // The first suggestion seen for an item wins. For example, if two invoices share
                // an item needing HSN, the second is filtered out by ContainsKey and only one item
                // entry and one change line are produced.
                items[item.StockItemId] = new GstItemFixInput(item.StockItemId, item.SuggestedHsn, null);
                changes.Add("Item " + item.Name + ": HSN → " + item.SuggestedHsn);
            }
        }
        // Returns lists even when nothing applies, so callers can test Changes.Count without a
        // null check.
        return new Gstr1AutoFixPlan(vouchers, items.Values.ToList(), changes);
    }

    /// <summary>Reloads GSTR-1 after a fix and reports what was changed or skipped.</summary>
    private async Task AfterGstr1FixAsync(Guid companyId, GstFixResultDto result)
    {
        // Zero counts are dropped. For example, 2 vouchers, 0 ledgers and 1 item give "2
        // invoice(s)" and "1 item(s)". The Where is deferred but only reads the result record, so
        // evaluating it after the reload gives the same parts.
        var parts = new[]
        {
            result.VouchersUpdated > 0 ? $"{result.VouchersUpdated} invoice(s)" : null,
            result.LedgersUpdated > 0 ? $"{result.LedgersUpdated} party ledger(s)" : null,
            result.ItemsUpdated > 0 ? $"{result.ItemsUpdated} item(s)" : null,
        }.Where(p => p != null);

        // Reloaded before the message is built so HasGstr1Exceptions reflects the data after the
        // fix. This call throws on failure, and both callers catch it.
        await LoadGstr1Async(companyId);

        // With the example counts this reads "Fixed: 2 invoice(s), 1 item(s)."
        var message = "Fixed: " + string.Join(", ", parts) + ".";
        // Skipped entries are joined with spaces, each presumably a full sentence from the server,
        // and appended after the fixed list.
        if (result.Skipped.Count > 0)
            message += " Skipped: " + string.Join(" ", result.Skipped);
        // Set after the reload, so it replaces the "GSTR-1 loaded" status that LoadGstr1Async
        // writes.
        StatusMessage = HasGstr1Exceptions
            ? message
            : message + " Every GST data issue in this period is fixed - the return is ready to export and file.";
    }

    /// <summary>Fixes one exception in the fix dialog, or opens its voucher when it can't be fixed here.</summary>
    [RelayCommand]
    public async Task FixGstr1Exception(Gstr1ExceptionRow? row)
    {
        // The company is read at click time, not when the row was loaded, so the fix goes to
        // whichever company is active now.
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        // Rows without a server fix and calls without a company do nothing and show no status.
        if (row?.Source?.Fix is null || companyId is not { } cid || cid == Guid.Empty) return;

        // Rows the dialog cannot handle open the voucher instead, through RequestOpenVoucher.
        if (!row.CanFixHere)
        {
            OpenVoucher(row.VoucherId);
            return;
        }

        // The dialog applies the fix and returns its result. A null result means nothing to
        // report, so no reload happens. Exceptions from the dialog itself are not caught in this
        // method.
        var result = await Gstr1FixWindow.FixAsync(_client, cid, row.Source);
        if (result is not null)
        {
            try
            {
                // Only the reload and status message are guarded here. The fix has already been
                // applied when this runs.
                await AfterGstr1FixAsync(cid, result);
            }
            catch (Exception ex)
            {
                // A failed reload leaves the lists from before the fix on screen, which may still
                // show exceptions the server has already fixed.
                StatusMessage = "Reload after fix failed: " + ErpApi.Friendly(ex);
            }
        }
    }

    /// <summary>Applies every suggested fix once the user has confirmed the list of changes.</summary>
    [RelayCommand]
    public async Task AutoFixGstr1()
    {
        // Uses the plan built by the last GSTR-1 load. Changing the period or GSTIN without
        // reloading GSTR-1 keeps that older plan.
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        // An empty plan, including the one the field starts with, makes the command a no-op.
        if (companyId is not { } cid || cid == Guid.Empty || _gstr1AutoFix.Changes.Count == 0) return;

        // Nothing is sent unless the user confirms the listed changes.
        if (!await Gstr1FixWindow.ConfirmAutoFixAsync(_gstr1AutoFix.Changes)) return;

        try
        {
            // Set only after confirmation, so the busy state does not cover the dialog.
            IsLoading = true;
            // Vouchers and items are sent in one request. The returned counts and skipped list
            // feed AfterGstr1FixAsync.
            var result = await _client.Compliance.ApplyGstr1FixesAsync(cid, _gstr1AutoFix.Vouchers, _gstr1AutoFix.Items);
            await AfterGstr1FixAsync(cid, result);
        }
        catch (Exception ex)
        {
            StatusMessage = "Auto-fix failed: " + ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Asks the host to open the given voucher.</summary>
    [RelayCommand]
    public void OpenVoucher(Guid voucherId)
    {
        // Guid.Empty, for rows with no voucher, is ignored, and nothing happens when no host
        // listens.
        if (voucherId != Guid.Empty) RequestOpenVoucher?.Invoke(voucherId);
    }

    // --- Period preset commands ---
    [RelayCommand]
    public void SetPeriodThisMonth()
    {
        // From the first of the current month to today. Like the other presets it sets both dates,
        // raises the picker bridge properties, then starts a reload without awaiting it.
        var today = DateOnly.FromDateTime(DateTime.Today);
        FromDate = new DateOnly(today.Year, today.Month, 1);
        ToDate = today;
        OnPropertyChanged(nameof(FromDateOffset));
        OnPropertyChanged(nameof(ToDateOffset));
        _ = LoadCurrentTabAsync();
    }

    [RelayCommand]
    public void SetPeriodLastMonth()
    {
        // The dates are worked in DateTime so AddDays(-1) can step back across a month or year
        // boundary.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var firstOfThis = new DateTime(today.Year, today.Month, 1);
        // For any day in March, firstOfThis is March 1 and this gives the last day of February,
        // whether the 28th or 29th. In January it gives December 31 of the previous year.
        var lastOfPrev = firstOfThis.AddDays(-1);
        var firstOfPrev = new DateTime(lastOfPrev.Year, lastOfPrev.Month, 1);
        FromDate = DateOnly.FromDateTime(firstOfPrev);
        ToDate = DateOnly.FromDateTime(lastOfPrev);
        OnPropertyChanged(nameof(FromDateOffset));
        OnPropertyChanged(nameof(ToDateOffset));
        _ = LoadCurrentTabAsync();
    }

    [RelayCommand]
    public void SetPeriodThisQuarter()
    {
        // Indian FY quarters: Apr-Jun, Jul-Sep, Oct-Dec, Jan-Mar.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Rounds the month down to the start of its three-month block. For example, month 8 gives
        // (7 / 3) * 3 + 1 = 7, so July 1 to today. Months 1 to 3 give January 1 of the same year.
        var qStartMonth = ((today.Month - 1) / 3) * 3 + 1;
        FromDate = new DateOnly(today.Year, qStartMonth, 1);
        ToDate = today;
        OnPropertyChanged(nameof(FromDateOffset));
        OnPropertyChanged(nameof(ToDateOffset));
        _ = LoadCurrentTabAsync();
    }

    [RelayCommand]
    public void SetPeriodThisFy()
    {
        // Indian FY = Apr 1 - Mar 31.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // For example, in February the year has not reached April, so the period starts April 1 of
        // the previous calendar year. From April onward it starts April 1 of this year.
        var fyStartYear = today.Month >= 4 ? today.Year : today.Year - 1;
        FromDate = new DateOnly(fyStartYear, 4, 1);
        ToDate = today;
        OnPropertyChanged(nameof(FromDateOffset));
        OnPropertyChanged(nameof(ToDateOffset));
        _ = LoadCurrentTabAsync();
    }

    [RelayCommand]
    public void SetPeriodLastFy()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // For example, in May the current year starts in April of this calendar year, so the
        // previous one runs from April 1 of last year to March 31 of this year.
        var currentFyStartYear = today.Month >= 4 ? today.Year : today.Year - 1;
        var prevFyStartYear = currentFyStartYear - 1;
        FromDate = new DateOnly(prevFyStartYear, 4, 1);
        // March 31 in the current year's start year is the day before the current year begins.
        ToDate = new DateOnly(currentFyStartYear, 3, 31);
        OnPropertyChanged(nameof(FromDateOffset));
        OnPropertyChanged(nameof(ToDateOffset));
        _ = LoadCurrentTabAsync();
    }

    [RelayCommand]
    public async Task LoadCurrentTabAsync()
    {
        // Every load reads the company afresh. With none, it only sets the status and leaves all
        // tab data as it was.
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (!companyId.HasValue || companyId.Value == Guid.Empty)
        {
            StatusMessage = "No active company selected.";
            return;
        }

        try
        {
            IsLoading = true;
            StatusMessage = "Loading compliance data...";
            // Runs before the tab switch so every tab sees the correct GSTIN picker state. A
            // failure inside it is swallowed there and does not stop the tab load.
            await EnsureGstinsAsync(companyId.Value);

            // Tab order: 0 GSTR-1, 1 GSTR-3B, 2 GSTR-2B, 3 TDS/TCS, 4 e-Invoice, 5 e-Way Bill, 6
            // portal session. An index outside 0 to 6 loads nothing and leaves the loading status
            // text in place.
            switch (SelectedTabIndex)
            {
                case 0:
                    await LoadGstr1Async(companyId.Value);
                    break;
                case 1:
                    await LoadGstr3bAsync(companyId.Value);
                    break;
                // GSTR-2B needs pasted portal rows, so nothing is fetched here.
                // RunGstr2bReconciliationAsync does the work on request.
                case 2:
                    StatusMessage = "Ready for GSTR-2B CSV paste & reconciliation.";
                    break;
                case 3:
                    await LoadTdsTcsAsync(companyId.Value);
                    break;
                case 4:
                    await LoadEInvoiceRegisterAsync(companyId.Value);
                    break;
                case 5:
                    await LoadEWayBillRegisterAsync(companyId.Value);
                    break;
                case 6:
                    await CheckGspStatusAsync(companyId.Value);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from any tab loader, none of which catch their own, end up here. The
            // lists keep whatever the failed loader had cleared or filled so far.
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Cleared even on failure or an early break.
            IsLoading = false;
        }
    }

    private async Task LoadGstr1Async(Guid companyId)
    {
        // Throws to the caller on any failure. The period and GSTIN are read at call time.
        var result = await _client.Compliance.GetGstr1Async(companyId, FromDate, ToDate, ChosenGstin);
        _cachedGstr1 = result;
        Gstr1TotalTaxable = _cachedGstr1.TotalTaxableValue;
        Gstr1TotalTax = _cachedGstr1.TotalTaxAmount;
        Gstr1InvoiceCount = _cachedGstr1.InvoiceCount;
        Gstr1NilRatedValue = _cachedGstr1.NilRatedSupplyValue;

        Gstr1B2BList.Clear();
        foreach (var inv in _cachedGstr1.B2B) Gstr1B2BList.Add(inv);

        Gstr1B2clList.Clear();
        foreach (var inv in _cachedGstr1.B2CL) Gstr1B2clList.Add(inv);

        Gstr1B2csList.Clear();
        foreach (var inv in _cachedGstr1.B2CS) Gstr1B2csList.Add(inv);

        Gstr1CdnrList.Clear();
        foreach (var note in _cachedGstr1.CDNR) Gstr1CdnrList.Add(note);

        Gstr1DocSummaryList.Clear();
        foreach (var line in _cachedGstr1.DocumentSummary) Gstr1DocSummaryList.Add(line);

        Gstr1CdnurList.Clear();
        // CDNUR, exports and exceptions may be null in the DTO and are treated as empty. B2B,
        // B2CL, B2CS, CDNR and the document summary are used as they are.
        foreach (var note in _cachedGstr1.CDNUR ?? []) Gstr1CdnurList.Add(note);

        Gstr1ExportsList.Clear();
        foreach (var inv in _cachedGstr1.ExportsAndSez ?? []) Gstr1ExportsList.Add(inv);

        // The review list, built from the server's own exceptions.
        Gstr1ExceptionList.Clear();
        // Each row keeps the original exception DTO as its Source, which FixGstr1Exception hands
        // to the fix dialog. The issue texts are joined with "; ".
        foreach (var ex in _cachedGstr1.Exceptions ?? [])
            Gstr1ExceptionList.Add(new Gstr1ExceptionRow(
                ex.VoucherId, ex.VoucherNumber, ex.VoucherDate, ex.PartyName,
                string.Join("; ", ex.Issues), ex));

        // Must run after the list is refilled, since it reads the list's count.
        HasGstr1Exceptions = Gstr1ExceptionList.Count > 0;

        // Rebuilt from the same exceptions, so the Auto-Fix button always matches the list shown.
        _gstr1AutoFix = BuildGstr1AutoFix(_cachedGstr1.Exceptions ?? []);
        Gstr1AutoFixCount = _gstr1AutoFix.Changes.Count;

        StatusMessage = $"GSTR-1 loaded. {_cachedGstr1.InvoiceCount} invoices found.";
    }

    private async Task LoadGstr3bAsync(Guid companyId)
    {
        // Throws to the caller on failure, like the GSTR-1 loader, and uses the same period and
        // GSTIN filter.
        var result = await _client.Compliance.GetGstr3bAsync(companyId, FromDate, ToDate, ChosenGstin);
        _cachedGstr3b = result;

        Gstr3bTaxableSupplies = _cachedGstr3b.OutwardTaxableSupplies.TaxableValue;
        Gstr3bIgstSupplies = _cachedGstr3b.OutwardTaxableSupplies.IgstAmount;
        Gstr3bCgstSupplies = _cachedGstr3b.OutwardTaxableSupplies.CgstAmount;
        Gstr3bSgstSupplies = _cachedGstr3b.OutwardTaxableSupplies.SgstAmount;

        // The sum of the three book ITC heads. For example, IGST 100, CGST 50 and SGST 50 give
        // 200.
        Gstr3bEligibleItcTotal = _cachedGstr3b.EligibleItcAsPerBooks.IgstAmount
            + _cachedGstr3b.EligibleItcAsPerBooks.CgstAmount
            + _cachedGstr3b.EligibleItcAsPerBooks.SgstAmount;
        Gstr3bNetTaxPayable = _cachedGstr3b.NetTaxPayable;

        Gstr3bZeroRatedValue = _cachedGstr3b.ZeroRatedOutwardValue;
        Gstr3bNilRatedValue = _cachedGstr3b.NilRatedOutwardValue;
        Gstr3bExemptInwardValue = _cachedGstr3b.ExemptNilNonGstInwardValue;

        Gstr3bItcIgst = _cachedGstr3b.EligibleItcAsPerBooks.IgstAmount;
        Gstr3bItcCgst = _cachedGstr3b.EligibleItcAsPerBooks.CgstAmount;
        Gstr3bItcSgst = _cachedGstr3b.EligibleItcAsPerBooks.SgstAmount;

        // Computed here from the three supply tax properties just set, not read from the DTO, so
        // it must come after those assignments.
        Gstr3bTotalOutputTax = Gstr3bIgstSupplies + Gstr3bCgstSupplies + Gstr3bSgstSupplies;

        Gstr3bInterStateList.Clear();
        // A null section is treated as empty.
        foreach (var line in _cachedGstr3b.InterStateSuppliesToUnregistered ?? []) Gstr3bInterStateList.Add(line);

        StatusMessage = $"GSTR-3B loaded. Net Tax Payable: ₹{Gstr3bNetTaxPayable:N2}";
    }

    [RelayCommand]
    public async Task RunGstr2bReconciliationAsync()
    {
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (!companyId.HasValue || companyId.Value == Guid.Empty)
        {
            return;
        }

        try
        {
            IsLoading = true;
            StatusMessage = "Parsing portal entries and matching against purchase vouchers...";

            // The paste box is parsed on the client. Only parsed entries, not the raw text, go to
            // the server.
            var parsedEntries = GstJsonExportHelper.ParseGstr2bCsv(Gstr2bCsvInput);
            // Covers both an empty box and text from which no rows could be parsed. In both cases
            // nothing is sent.
            if (parsedEntries.Count == 0)
            {
                StatusMessage = "Paste the GSTR-2B rows downloaded from the GST portal (CSV with header: SupplierGstin,SupplierName,InvoiceNumber,InvoiceDate,TaxableValue,Igst,Cgst,Sgst) before reconciling.";
                // The header row is seeded only when the box is blank, so a user's malformed paste
                // is never overwritten.
                if (string.IsNullOrWhiteSpace(Gstr2bCsvInput))
                {
                    // Assigning through the property lets the bound text box show the header at
                    // once, ready for rows to be pasted under it.
                    Gstr2bCsvInput = "SupplierGstin,SupplierName,InvoiceNumber,InvoiceDate,TaxableValue,Igst,Cgst,Sgst\n";
                }
                return;
            }

            // Reconciled against the same period and GSTIN filter as the other GST tabs.
            var result = await _client.Compliance.ReconcileGstr2bAsync(companyId.Value, FromDate, ToDate, parsedEntries, ChosenGstin);

            Gstr2bBooksItc = result.TotalBooksItc;
            Gstr2bPortalItc = result.TotalPortalItc;

            Gstr2bMatchedList.Clear();
            foreach (var m in result.Matched) Gstr2bMatchedList.Add(m);

            Gstr2bMismatchedList.Clear();
            foreach (var m in result.MismatchedAmount) Gstr2bMismatchedList.Add(m);

            Gstr2bMissingInBooksList.Clear();
            foreach (var m in result.MissingInBooks) Gstr2bMissingInBooksList.Add(m);

            Gstr2bMissingInPortalList.Clear();
            foreach (var m in result.MissingInPortalData) Gstr2bMissingInPortalList.Add(m);

            StatusMessage = $"Reconciliation complete: {result.Matched.Count} matched, {result.MismatchedAmount.Count} mismatched, {result.MissingInBooks.Count} missing in books, {result.MissingInPortalData.Count} missing in portal.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Reconciliation error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadTdsTcsAsync(Guid companyId)
    {
        // No GSTIN is passed, unlike the GST return loaders, so the chosen GSTIN does not filter
        // this tab.
        var result = await _client.Compliance.GetTdsTcsAsync(companyId, FromDate, ToDate);

        TotalTds = result.TotalTdsAmount;
        TotalTcs = result.TotalTcsAmount;

        TdsSectionsList.Clear();
        foreach (var s in result.TdsSections) TdsSectionsList.Add(s);

        TcsSectionsList.Clear();
        foreach (var s in result.TcsSections) TcsSectionsList.Add(s);

        TdsTransactionsList.Clear();
        foreach (var t in result.Transactions) TdsTransactionsList.Add(t);

        StatusMessage = $"TDS/TCS loaded. Total TDS: ₹{TotalTds:N2}, Total TCS: ₹{TotalTcs:N2}.";
    }

    private async Task LoadEInvoiceRegisterAsync(Guid companyId)
    {
        // Filtered by period only, not by the chosen GSTIN, and the list is fully replaced on
        // every load.
        var result = await _client.Compliance.GetEInvoiceRegisterAsync(companyId, FromDate, ToDate);
        EInvoiceRecords.Clear();
        foreach (var r in result.Records) EInvoiceRecords.Add(r);

        StatusMessage = $"e-Invoice Register loaded. {EInvoiceRecords.Count} records.";
    }

    private async Task LoadEWayBillRegisterAsync(Guid companyId)
    {
        // Same pattern as the e-Invoice register: filtered by period only, list fully replaced.
        var result = await _client.Compliance.GetEWayBillRegisterAsync(companyId, FromDate, ToDate);
        EWayBillRecords.Clear();
        foreach (var r in result.Records) EWayBillRecords.Add(r);

        StatusMessage = $"e-Way Bill Register loaded. {EWayBillRecords.Count} records.";
    }

    private async Task CheckGspStatusAsync(Guid companyId)
    {
        // Only the session tab runs this check, so IsGspConnected can lag until that tab is opened
        // or an OTP is verified.
        var result = await _client.Compliance.GetGstrSessionStatusAsync(companyId);
        IsGspConnected = result.IsConnected;
        GspStatusMessage = IsGspConnected
            ? "GST Portal Taxpayer Session is ACTIVE. You are connected to GSTN."
            : "No active GST Portal session. Request OTP to authenticate.";
    }

    // --- GST portal session ---
    [RelayCommand]
    public async Task RequestGspOtpAsync()
    {
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (!companyId.HasValue || companyId.Value == Guid.Empty) return;
        try
        {
            IsLoading = true;
            // Only the server is asked to send the OTP here. The connection flag is left unchanged
            // until verification.
            await _client.Compliance.RequestGstrOtpAsync(companyId.Value);
            GspStatusMessage = "OTP sent to GSTIN registered mobile/email. Enter OTP below.";
        }
        catch (Exception ex)
        {
            GspStatusMessage = $"OTP request failed: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task VerifyGspOtpAsync()
    {
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (!companyId.HasValue || companyId.Value == Guid.Empty) return;
        // A blank OTP is rejected locally and no request is made.
        if (string.IsNullOrWhiteSpace(GspOtpInput))
        {
            GspStatusMessage = "Please enter the OTP received.";
            return;
        }

        try
        {
            IsLoading = true;
            // The OTP is trimmed of surrounding whitespace before sending. The call returns the
            // session expiry.
            var expiresAt = await _client.Compliance.VerifyGstrOtpAsync(companyId.Value, GspOtpInput.Trim());
            IsGspConnected = true;
            // The expiry is converted to local time and shown in the short general date and time
            // format.
            GspStatusMessage = $"Session established! Valid until {expiresAt.ToLocalTime():g}.";
        }
        catch (Exception ex)
        {
            GspStatusMessage = $"OTP verification failed: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task ExportGstr1JsonAsync()
    {
        // The portal JSON is built by the server.
        var json = await FetchPortalJsonAsync("gstr1");
        // FetchPortalJsonAsync returns null for every failure, including no active company, so
        // this one message covers all of them.
        if (json is null)
        {
            StatusMessage = "The server could not build the GSTR-1 JSON - check the connection and try again.";
            return;
        }

        // Only FromDate's month and four-digit year go into the name, for example GSTR1_04
        // followed by the year for a period starting in April.
        _jsonModalFileName = $"GSTR1_{FromDate:MMyyyy}.json";
        OpenJsonModal("GSTR-1 GST Portal / Offline Tool JSON", json);
    }

    [RelayCommand]
    public async Task ExportGstr3bJsonAsync()
    {
        // As with GSTR-1, the server builds the JSON.
        var json = await FetchPortalJsonAsync("gstr3b");
        if (json is null)
        {
            StatusMessage = "The server could not build the GSTR-3B JSON - check the connection and try again.";
            return;
        }

        // Named like the GSTR-1 export, and likewise from FromDate only.
        _jsonModalFileName = $"GSTR3B_{FromDate:MMyyyy}.json";
        OpenJsonModal("GSTR-3B GST Portal JSON", json);
    }

    /// <summary>
    /// The server returns a zip of CSVs. The message tells the user to unzip it before importing.
    /// </summary>
    [RelayCommand]
    public Task ExportGstr1CsvAsync()
        => SaveServerGstFileAsync(
            "gstr1/offline-csv", "zip", "Zip of CSV files",
            "Saved {0} - unzip it and import each CSV in the GST Offline Tool (Import Files > Import CSV).");

    /// <summary>
    /// A single CSV file, saved with a plain confirmation.
    /// </summary>
    [RelayCommand]
    public Task ExportGstr3bCsvAsync()
        => SaveServerGstFileAsync(
            "gstr3b/csv", "csv", "CSV file", "Saved {0}.");

    /// <summary>Downloads a built return file (CSV/zip) from the server and saves it.</summary>
    private async Task SaveServerGstFileAsync(string returnPath, string extension, string typeName, string doneMessage)
    {
        // Shared by both CSV exports. Only the server path, extension, file-type label and message
        // differ between them.
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (!companyId.HasValue || companyId.Value == Guid.Empty)
        {
            StatusMessage = "No active company selected.";
            return;
        }

        try
        {
            IsLoading = true;
            // The server supplies the suggested file name and the raw bytes for the same period
            // and GSTIN filter as the GST tabs.
            var (fileName, content) = await _client.Compliance.DownloadGstFileAsync(
                companyId.Value, returnPath, FromDate, ToDate, ChosenGstin);

            // IsLoading stays true while the save dialog is open, since it was set before the
            // download.
            var path = await FileDialogs.SaveAsync("Save GST return file", fileName, extension, typeName);
            // Returning inside the try still reaches the finally block, so the busy state is
            // cleared on cancel.
            if (path is null) return; // user cancelled

            // The downloaded bytes are written exactly as received, replacing any existing file at
            // the chosen path.
            await File.WriteAllBytesAsync(path, content);
            // doneMessage's {0} receives only the file name, not the full path.
            StatusMessage = string.Format(doneMessage, Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            StatusMessage = $"Export failed: {ErpApi.Friendly(ex)}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Fetches the server-built portal JSON for a return ("gstr1" or "gstr3b") and indents it.
    /// Returns null on any failure so the caller can show its own message.
    /// </summary>
    private async Task<string?> FetchPortalJsonAsync(string returnType)
    {
        // Unlike the other commands, a missing company here is reported to the caller only as
        // null.
        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (!companyId.HasValue || companyId.Value == Guid.Empty) return null;
        try
        {
            // Cleared in this method's finally, so the caller's status is set after the busy state
            // has ended.
            IsLoading = true;
            // The request sends the period and the chosen GSTIN, as the GSTR-1, GSTR-3B and CSV
            // downloads do. The file name built by the caller carries only the month and year of
            // FromDate.
            using var response = await _client.HttpClient.GetAsync(
                $"api/v1/companies/{companyId.Value}/reports/{returnType}/portal-json?fromDate={FromDate:yyyy-MM-dd}&toDate={ToDate:yyyy-MM-dd}"
                + (ChosenGstin is { } gstin ? "&gstin=" + Uri.EscapeDataString(gstin) : ""));
            // Any non-success status is reduced to null. The response body is not read for
            // details.
            if (!response.IsSuccessStatusCode) return null;

            // Parsing and re-serializing indents the server's JSON for the modal. A body that is
            // not valid JSON throws here and is caught below.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Re-serializing the root element keeps property names and values as the server sent
            // them and only adds indentation.
            return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            // Network errors, parse errors and any other exception all become null, with no detail
            // kept.
            return null;
        }
        finally
        {
            // Runs on every exit, including the early returns above.
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task SaveJsonModalAsync()
    {
        // Nothing to save before any JSON has been shown.
        if (string.IsNullOrEmpty(JsonModalContent)) return;

        // Let the user choose where the file goes - it's uploaded on the GST portal or imported in
        // their GST Offline Tool.
        var path = await FileDialogs.SaveAsync("Save JSON for the GST portal", _jsonModalFileName, "json", "JSON file");
        // The dialog suggests _jsonModalFileName, as set by the last GSTR-1 or GSTR-3B export or
        // left at its default.
        if (path is null) return; // user cancelled

        try
        {
            // Writes the modal text as shown, replacing any existing file at the chosen path.
            await File.WriteAllTextAsync(path, JsonModalContent);
            StatusMessage = $"Saved {Path.GetFileName(path)} - upload it on the GST portal or the Offline Tool.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ErpApi.Friendly(ex)}";
        }
    }

    [RelayCommand]
    public async Task ViewEInvoiceJsonAsync(EInvoiceRecordDto? record)
    {
        // A null row from the grid binding is ignored.
        if (record is null) return;

        var companyId = _settings.Get<Guid?>("ActiveCompanyId");
        if (!companyId.HasValue || companyId.Value == Guid.Empty) return;

        try
        {
            IsLoading = true;
            // Fetches a typed DTO, not raw JSON, for the voucher behind the chosen register row.
            var invoiceDto = await _client.Compliance.GetEInvoiceJsonAsync(companyId.Value, record.VoucherId);
            // Serialized with System.Text.Json defaults plus indentation, so property names follow
            // the DTO's own naming rather than any portal schema.
            var json = JsonSerializer.Serialize(invoiceDto, new JsonSerializerOptions { WriteIndented = true });
            OpenJsonModal($"e-Invoice JSON (Voucher {record.VoucherNumber})", json);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to get e-Invoice JSON: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Title and content are set before the open flag, so the view already has both when the modal
    /// appears.
    /// </summary>
    public void OpenJsonModal(string title, string content)
    {
        JsonModalTitle = title;
        JsonModalContent = content;
        IsJsonModalOpen = true;
    }

    [RelayCommand]
    public void CloseJsonModal()
    {
        // Title and content are kept, so SaveJsonModalAsync still sees the last content after
        // closing.
        IsJsonModalOpen = false;
    }

    [RelayCommand]
    public void Close()
    {
        // Only raises the event. The host decides what closing means.
        RequestClose?.Invoke();
    }
}

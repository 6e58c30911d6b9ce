using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Reports;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Sharing;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public partial class OutstandingBillsViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly IReportExportService _exportService;
    
    [ObservableProperty]
    private bool _isReceivables = true;
    
    [ObservableProperty]
    private string _viewTitle = "Outstanding Receivables";
    
    [ObservableProperty]
    private DateOnly _asOfDate = DateOnly.FromDateTime(DateTime.Today);
    
    [ObservableProperty]
    private bool _isOnAccountMethod;
    
    [ObservableProperty]
    private bool _isLoading;
    
    [ObservableProperty]
    private string? _errorMessage;
    
    [ObservableProperty]
    private string _statusMessage = string.Empty;
    
    [ObservableProperty]
    private decimal _totalOutstanding;

    /// <summary>
    /// The age bucket totals under the bill-wise grid - the quick read of
    /// how old the debt has gone.
    /// </summary>
    public ObservableCollection<OutstandingBucketCard> Buckets { get; } =
        new(OutstandingAgeBuckets.All.Select(b => new OutstandingBucketCard(
            b.Key,
            b.Label.ToUpperInvariant(),
            b.From > 90 ? "danger" : b.From > 60 ? "warn" : "plain")));

    /// <summary>
    /// The bucket the list is filtered to; <c>null</c> = every bill.
    /// </summary>
    [ObservableProperty]
    private string? _selectedBucket;

    /// <summary>
    /// Custom overdue-day range from the From / To boxes. Typing applies as
    /// you go.
    /// </summary>
    [ObservableProperty]
    private string _fromDaysText = string.Empty;

    [ObservableProperty]
    private string _toDaysText = string.Empty;

    private bool _settingAge;

    [ObservableProperty]
    private OutstandingAgeRange _ageRange = OutstandingAgeRange.None;

    public OutstandingBillsViewModel(IElraTroClient client, ISettingsStore settings, IReportExportService exportService)
    {
        _client = client;
        _settings = settings;
        _exportService = exportService;
    }

    /// <summary>Re-reads the From / To boxes into the active age range.</summary>
    private void AgeTextChanged()
    {
        // Set while the boxes are cleared in code, so those writes do not count as typing.
        if (_settingAge)
            return;
        AgeRange = OutstandingAgeRange.FromText(FromDaysText, ToDaysText);
        // Setting SelectedBucket to null runs OnSelectedBucketChanged, which filters, so the else
        // branch is needed only when no bucket change happens.
        if (AgeRange.IsActive && SelectedBucket != null)
            SelectedBucket = null; // a typed range replaces the clicked bucket - one filter at a time
        else
            ApplyBucketFilter();
    }

    /// <summary>The hint under the From/To boxes - says what they'll do.</summary>
    public string? AgeHint => AgeRange.Hint;

    /// <summary>True for a From typed above To - nothing sensible to list.</summary>
    public bool IsAgeInvalid => AgeRange.IsInvalid;

    /// <summary>True while the From/To range is the active filter.</summary>
    public bool IsCustomAgeActive => AgeRange.Key != null;

    partial void OnFromDaysTextChanged(string value) => AgeTextChanged();
    partial void OnToDaysTextChanged(string value) => AgeTextChanged();

    /// <summary>
    /// The derived properties read AgeRange, so they are refreshed whenever it is replaced.
    /// </summary>
    partial void OnAgeRangeChanged(OutstandingAgeRange value)
    {
        OnPropertyChanged(nameof(AgeHint));
        OnPropertyChanged(nameof(IsAgeInvalid));
        OnPropertyChanged(nameof(IsCustomAgeActive));
        OnPropertyChanged(nameof(RemindAllLabel));
    }

    [RelayCommand]
    public void ClearAge()
    {
        // The flag is raised only around the two text writes. It must be lowered before AgeRange
        // is set, so that later typing is read again.
        _settingAge = true;
        FromDaysText = string.Empty;
        ToDaysText = string.Empty;
        _settingAge = false;
        AgeRange = OutstandingAgeRange.None;
        ApplyBucketFilter();
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    public ObservableCollection<OutstandingBillDisplayItem> Bills { get; } = new();
    private readonly List<OutstandingBillDisplayItem> _allBills = new();

    /// <summary>Bumped by every load - only the newest load may touch the
    /// bills and totals once its response arrives.</summary>
    private int _loadVersion;

    /// <summary>
    /// Changing the side reloads from the server, because receivables and payables come from the
    /// same response but fill different lists.
    /// </summary>
    partial void OnIsReceivablesChanged(bool value)
    {
        UpdateTitle();
        _ = LoadBillsAsync();
    }
    
    /// <summary>
    /// The settlement method changes how unreferenced payments are applied on the server, so the
    /// bills are fetched again.
    /// </summary>
    partial void OnIsOnAccountMethodChanged(bool value) => _ = LoadBillsAsync();

    partial void OnSelectedBucketChanged(string? value)
    {
        foreach (var b in Buckets)
            b.IsSelected = b.Key == value;
        OnPropertyChanged(nameof(IsAllSelected));
        OnPropertyChanged(nameof(RemindAllLabel));
        ApplyBucketFilter();
    }

    public bool IsAllSelected => SelectedBucket == null;

    [RelayCommand]
    public void SelectBucket(string? key)
    {
        // Picking a bucket supersedes any typed From/To range - one filter
        // at a time. Done silently BEFORE the key is applied so the
        // two box handlers can't each fire an ApplyBucketFilter of their own.
        string? next = string.IsNullOrEmpty(key) || key == SelectedBucket ? null : key;
        // Setting _settingAge stops the two box handlers from rebuilding AgeRange and filtering
        // twice while the boxes are emptied; AgeRange is then reset directly.
        _settingAge = true;
        FromDaysText = string.Empty;
        ToDaysText = string.Empty;
        _settingAge = false;
        AgeRange = OutstandingAgeRange.None;

        // An unchanged bucket raises no change, so the filter is applied here.
        if (next == SelectedBucket)
            ApplyBucketFilter();
        else
            SelectedBucket = next; // applies the filter below
    }

    /// <summary>
    /// Lists the bill-wise rows behind the bucket cards / custom From-To
    /// range / search box.
    /// </summary>
    private void ApplyBucketFilter()
    {
        // A null or unknown key gives no bucket, which lists every bill by age.
        var bucket = OutstandingAgeBuckets.Find(SelectedBucket);

        // A bucket takes priority over a typed range. The custom range filters only when no bucket
        // is found.
        bool custom = bucket == null && AgeRange.Key != null;
        Bills.Clear();
        foreach (var b in _allBills
                     .Where(b => bucket == null
                                 || (!b.IsOnAccount && bucket.Contains(b.OverdueDays))) // on-account has no due date - outside every age cut-off
                     .Where(b => !custom
                                 || (!b.IsOnAccount && AgeRange.Contains(b.OverdueDays)))
                     .Where(b => OutstandingAgeRange.MatchesSearch(
                         SearchText, b.PartyName, b.InvoiceNumber, b.BillReference,
                         b.AccountGroupName, b.PartyPhone)))
            Bills.Add(b);

        // With no filter and no search, the status shows TotalOutstanding from the server rather
        // than this sum, because the sum over Bills includes negative on-account rows.
        decimal shownTotal = Bills.Sum(b => b.PendingAmount);
        bool searching = !string.IsNullOrWhiteSpace(SearchText);
        StatusMessage = bucket != null
            ? $"{bucket.Label}: {Bills.Count} bills, ₹{shownTotal:N2} - click the card again or Total to list every bill."
            : custom
                ? $"{AgeRange.Describe()} overdue: {Bills.Count} bills, ₹{shownTotal:N2} - clear From / To days to list every bill."
                : searching
                    ? $"{Bills.Count} bills match \"{SearchText.Trim()}\", ₹{shownTotal:N2}."
                    : $"{Bills.Count} outstanding bills totalling ₹{TotalOutstanding:N2}.";
    }

    /// <summary>
    /// One reminder to the party of the given (or selected) bill, listing
    /// every bill that party owes.
    /// </summary>
    [RelayCommand]
    public async Task SendReminderAsync(OutstandingBillDisplayItem? item)
    {
        item ??= SelectedBill;
        ErrorMessage = null;
        if (!IsReceivables)
        {
            ErrorMessage = "Payment reminders are for receivables (what customers owe) - switch Report Side to Receivables.";
            return;
        }
        if (item == null || item.IsOnAccount)
        {
            ErrorMessage = "Click a customer's bill in the list first, then Payment reminder (or Alt+W) - or use \"Remind all\" for every customer.";
            return;
        }
        var share = ShareService.Current;
        if (share == null)
        {
            ErrorMessage = "Sending is not available on this screen - restart the app.";
            return;
        }

        // The active company is read from settings on every send, not cached.
        Guid companyId = _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
        // The reminder covers every bill of the party, oldest due first.
        var bills = _allBills.Where(b => b.LedgerId == item.LedgerId)
            .OrderBy(b => b.DueDate ?? DateOnly.MaxValue).ToList();
        // The party normally has at least the clicked row in _allBills. This keeps the message
        // from being built on an empty list if a reload has replaced it.
        if (bills.Count == 0)
            bills.Add(item);
        // The total is taken before on-account rows are dropped, so advances still reduce the
        // amount asked for. For example, bills of 1,000 and 500 with an advance of -300 ask for
        // 1,200.
        decimal total = bills.Sum(b => b.PendingAmount);

        // On-account rows are not bills of their own - the message lists the real ones.
        bills = bills.Where(b => !b.IsOnAccount).DefaultIfEmpty(item).ToList();
        // When no bill has a due date, Min of the single default gives default(DateOnly), which
        // the dueDate line treats as "no due date".
        var oldestDue = bills.Where(b => b.DueDate.HasValue)
            .Select(b => b.DueDate!.Value).DefaultIfEmpty().Min();
        int maxOverdue = bills.Max(b => b.OverdueDays ?? 0);
        string? phone = string.IsNullOrWhiteSpace(item.PartyPhone) ? null : item.PartyPhone;
        if (phone == null)
        {
            // No phone on the bill row - one search for the party by name.
            try
            {
                // The lookup is one page of up to 50 matches by name, and the match is then made
                // on LedgerId. A party past that page gets no phone number.
                var lookup = await _client.Ledgers.GetAllAsync(companyId, 1, 50, item.PartyName);
                phone = lookup.Items.FirstOrDefault(l => l.Id == item.LedgerId)?.PhoneNumber;
            }
            catch { /* no phone for this party - the reminder still opens */ }
        }

        string companyName = _settings.Get<string>("ActiveCompanyName", null) ?? string.Empty;
        string amount = ShareText.Rupees(total);
        // At most five references are named, so the text stays short. For example, eight bills
        // give "A, B, C, D, E and 3 more".
        string voucherNumber = bills.Count == 1
            ? bills[0].BillReference
            : string.Join(", ", bills.Take(5).Select(b => b.BillReference))
                + (bills.Count > 5 ? $" and {bills.Count - 5} more" : string.Empty);
        // A default date means no bill had a due date. The due-since phrase and the placeholder
        // are then left out.
        string? dueDate = oldestDue == default ? null : oldestDue.ToString("dd-MMM-yyyy");
        var placeholders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["PartyName"] = item.PartyName,
            ["CompanyName"] = companyName,
            ["Amount"] = amount,
            ["VoucherNumber"] = voucherNumber,
            ["VoucherDate"] = null,
            ["DueDate"] = dueDate,
            ["VoucherType"] = "bill",
            ["BillCount"] = bills.Count.ToString(),
        };
        // This body is built alongside the placeholders. The share service gets both.
        string message = $"Dear {item.PartyName}, a friendly reminder from {companyName}: "
                       + $"Rs. {amount} is pending against "
                       + (bills.Count == 1 ? "bill " + voucherNumber : $"{bills.Count} bills ({voucherNumber})")
                       + (dueDate != null ? ", due since " + dueDate : string.Empty)
                       + (maxOverdue > 0 ? $" ({maxOverdue} days overdue)" : string.Empty)
                       + ". Kindly arrange the payment. Please ignore if already paid. Thank you.";

        share.Open(new ShareRequest(
            Title: "payment reminder", Category: "reminder",
            PartyName: item.PartyName, Phone: phone,
            Values: placeholders, DefaultMessage: message)
        {
            PartyLedgerId = item.LedgerId,
            FileName = $"Pending bills {item.PartyName} {AsOfDate:dd-MM-yyyy}",
        }, null);
    }

    /// <summary>
    /// One reminder per customer, for everyone in scope - the selected
    /// bucket or From/To range, or the whole report when none is set.
    /// </summary>
    [RelayCommand]
    public void RemindAll()
    {
        ErrorMessage = null;
        if (!IsReceivables)
        {
            ErrorMessage = "Payment reminders are for receivables (what customers owe) - switch Report Side to Receivables.";
            return;
        }

        Guid companyId = _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
        if (companyId == Guid.Empty)
        {
            ErrorMessage = "No active company selected.";
            return;
        }

        // This must match the method LoadBillsAsync used, so that the reminders window works with
        // the same settlement as the list on screen.
        var method = IsOnAccountMethod
            ? UnreferencedSettlementMethod.OnAccount
            : UnreferencedSettlementMethod.Fifo;

        // Owned by the main window when there is one.
        void OpenWindow()
        {
            var owner = (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var window = new OutstandingRemindersWindow(_client, companyId, AsOfDate, method, ReminderRangeKey);
            if (owner != null)
                window.Show(owner);
            else
                window.Show();
        }

        // The window is created on the UI thread. A call from any other thread is posted there
        // instead.
        if (Dispatcher.UIThread.CheckAccess())
            OpenWindow();
        else
            Dispatcher.UIThread.Post(OpenWindow);
    }

    /// <summary>
    /// The range remind-all covers - the selected bucket, else the typed
    /// From/To range, else <c>null</c> for every bill.
    /// </summary>
    public string? ReminderRangeKey => SelectedBucket ?? AgeRange.Key;

    /// <summary>
    /// This follows both SelectedBucket and AgeRange, so both change handlers raise it.
    /// </summary>
    public string RemindAllLabel => SelectedBucket == null
        ? AgeRange.Key == null ? "📣 Remind all" : $"📣 Remind all ({AgeRange.Describe()})"
        : $"📣 Remind all ({OutstandingAgeBuckets.Find(SelectedBucket)?.Label})";

    partial void OnSearchTextChanged(string value) => ApplyBucketFilter();

    /// <summary>
    /// The row clicked in the grid - what Payment reminder acts on.
    /// </summary>
    [ObservableProperty]
    private OutstandingBillDisplayItem? _selectedBill;

    /// <summary>
    /// Clicking a row clears the "select a bill first" error from a reminder attempt.
    /// </summary>
    partial void OnSelectedBillChanged(OutstandingBillDisplayItem? value)
    {
        if (value != null)
            ErrorMessage = null;
    }

    public event Action<Guid, string>? RequestOpenLedger;

    public event Action? RequestClose;

    public async Task InitializeAsync(bool isReceivables = true)
    {
        IsReceivables = isReceivables;
        UpdateTitle();
        await LoadBillsAsync();
    }

    private void UpdateTitle()
    {
        ViewTitle = IsReceivables ? "Outstanding Receivables (Debtors)" : "Outstanding Payables (Creditors)";
    }

    [RelayCommand]
    public async Task LoadBillsAsync()
    {
        // A missing or empty company stops the load before the version is bumped, so a load
        // already running keeps its claim.
        Guid? companyId = _settings.Get<Guid?>("ActiveCompanyId", null);
        if (!companyId.HasValue || companyId.Value == Guid.Empty)
        {
            StatusMessage = "No active company selected.";
            return;
        }

        // A newer load supersedes this one - a stale load finishing late
        // must not clear the newer one's rows or overwrite its totals.
        int version = ++_loadVersion;
        try
        {
            IsLoading = true;
            StatusMessage = $"Calculating " + ViewTitle + "...";
            
            var response = await _client.Reports.GetOutstandingBillsAsync(companyId.Value, AsOfDate, 
                IsOnAccountMethod ? UnreferencedSettlementMethod.OnAccount : UnreferencedSettlementMethod.Fifo, default);
            // A load that is no longer the newest drops its response here, before _allBills or the
            // bucket totals are touched, so switching side or method twice in quick succession
            // shows only the last request's rows.
            if (version != _loadVersion)
                return;

            _allBills.Clear();
            var synthesizedBills = IsReceivables ? response.Receivables : response.Payables;
            TotalOutstanding = IsReceivables ? response.TotalReceivable : response.TotalPayable;
            // The cards are reset on every load because they accumulate with += below; skipping
            // this would add each reload on top of the last.
            foreach (var bucket in Buckets)
            {
                bucket.Amount = 0m;
                bucket.BillCount = 0;
            }
            foreach (var b in synthesizedBills)
            {
                // An advance with a negative pending amount is money received ahead of any bill.
                // It is kept in the list as an on-account row but left out of every bucket card,
                // so the cards add up bills only.
                bool isAdvance = b.RefType == BillRefType.Advance && b.PendingAmount < 0;
                if (!isAdvance)
                {
                    // Of must return a key present in Buckets, since Buckets is built from
                    // OutstandingAgeBuckets.All; First throws otherwise, and the catch below would
                    // report it as a load error.
                    var card = Buckets.First(c => c.Key == OutstandingAgeBuckets.Of(b.OverdueDays).Key);
                    card.Amount += b.PendingAmount;
                    card.BillCount++;
                }

                _allBills.Add(new OutstandingBillDisplayItem(
                    b.LedgerName, b.AccountGroupName, b.BillReference,
                    b.DueDate, b.OverdueDays, b.OriginalAmount, b.PendingAmount, b.LedgerId,
                    b.InvoiceNumber, b.BillDate, IsOnAccount: isAdvance,
                    PartyPhone: b.PartyPhone));
            }
            ApplyBucketFilter();
        }
        catch (Exception ex)
        {
            // A failure leaves the previous rows and cards in place; only the status text changes.
            StatusMessage = "Error loading bills: " + ex.Message;
        }
        finally
        {
            // Only the loader that still owns the spinner lowers it - an older
            // request finishing first would otherwise turn the busy wheel off
            // in the middle of the newer load.
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    [RelayCommand]
    public void OpenLedger(OutstandingBillDisplayItem? item)
    {
        if (item != null)
            RequestOpenLedger?.Invoke(item.LedgerId, item.PartyName);
    }

    [RelayCommand]
    public async Task ExportCsvAsync()
    {
        string[] headers = ["Party Name", "Group", "Invoice No", "Invoice Date", "Bill Ref", "Due Date", "Days Overdue", "Original (₹)", "Pending (₹)"];
        // The export writes Bills, the filtered rows on screen, not _allBills.
        string csv = _exportService.GenerateCsv(headers, Bills, r =>
        [
            r.PartyName,
            r.AccountGroupName ?? "",
            r.InvoiceNumber ?? "",
            r.InvoiceDate?.ToString("dd-MMM-yyyy") ?? "",
            r.BillReference,
            r.DueDate?.ToString("dd-MMM-yyyy") ?? "",
            r.OverdueDays ?? 0,
            r.OriginalAmount,
            r.PendingAmount
        ]);

        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // A timestamp to the second keeps repeated exports from overwriting one another on the
        // desktop.
        string filename = Path.Combine(desktopPath, $"{ViewTitle.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        await _exportService.SaveToFileAsync(filename, csv);
        StatusMessage = "Exported CSV to " + filename;
    }

    [RelayCommand]
    public async Task ExportHtmlAsync()
    {
        string[] headers = ["Party Name", "Group", "Invoice No", "Invoice Date", "Bill Ref", "Due Date", "Days Overdue", "Original (₹)", "Pending (₹)"];

        // The header lists the totals and the active filter - a bucket, a
        // custom From/To range or a search string - so the file says which
        // bills it holds.
        var filters = new List<(string Label, string Value)>
        {
            ("View", ViewTitle),
            ("Total Outstanding", $"₹{TotalOutstanding:N2}"),
        };
        // Every bucket card total is written even when one bucket is listed, so the file carries
        // the full ageing alongside the filtered rows.
        filters.AddRange(Buckets.Select(c => (c.Label, $"₹{c.Amount:N2} ({c.CountText})")));
        if (SelectedBucket != null)
            filters.Add(("Listed", Buckets.First(c => c.Key == SelectedBucket).Label));
        else if (AgeRange.Key != null)
            filters.Add(("Listed", $"{AgeRange.Describe()} overdue"));
        if (!string.IsNullOrWhiteSpace(SearchText))
            filters.Add(("Search", SearchText.Trim()));

        string html = _exportService.GenerateHtml(
            ViewTitle, _settings.Get<string>("ActiveCompanyName", null) ?? string.Empty, $"As of {AsOfDate:dd-MMM-yyyy}",
            headers, Bills, r =>
        [
            r.PartyName,
            r.AccountGroupName ?? "",
            r.InvoiceNumber ?? "",
            r.InvoiceDate?.ToString("dd-MMM-yyyy") ?? "",
            r.BillReference,
            r.DueDate?.ToString("dd-MMM-yyyy") ?? "",
            r.OverdueDays ?? 0,
            r.OriginalAmount,
            r.PendingAmount
        ], filters);

        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string filename = Path.Combine(desktopPath, $"{ViewTitle.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd_HHmmss}.html");
        await _exportService.SaveToFileAsync(filename, html);
        StatusMessage = "Exported HTML/Print view to " + filename;
    }

    [RelayCommand]
    public void Close()
    {
        RequestClose?.Invoke();
    }

    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Alt+W is handled whether or not focus is in a text box. The reminder task is started but
        // not awaited here.
        if (key == Key.W && modifiers == KeyModifiers.Alt)
        {
            // Alt+W - payment reminder for the selected bill.
            SendReminderAsync(null);
            return true;
        }
        // Escape closes the screen even while typing in a box.
        if (key == Key.Escape) { Close(); return true; }
        return false;
    }
}

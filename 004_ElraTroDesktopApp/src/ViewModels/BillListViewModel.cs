using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Vouchers.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The saved bills of one voucher type over a date range, one tick box each. "All" ticks
/// the lot, or tick a few; with nothing ticked the bill under the cursor is the one acted on.
/// Cancelled bills are listed but can be neither ticked nor printed.
/// </summary>
public partial class BillListViewModel : ObservableObject
{
    /// <summary>One listing fetch.</summary>
    private const int PageSize = 500;

    /// <summary>The listing's ceiling; it only stops a very wide range from bringing the app
    /// to a halt.</summary>
    private const int MaxBills = 5000;

    private readonly IElraTroClient _client;
    private Guid _companyId;
    private Guid? _voucherTypeId;
    private bool _syncingSelectAll;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _title = "Bills";
    [ObservableProperty] private DateTimeOffset? _fromDate = DateTimeOffset.Now.Date;
    [ObservableProperty] private DateTimeOffset? _toDate = DateTimeOffset.Now.Date;
    [ObservableProperty] private string _search = string.Empty;

    /// <summary>The message under the range — the bill count, a failure, or what the print
    /// returned.</summary>
    [ObservableProperty] private string _message;

    /// <summary>True while <see cref="Message"/> is a failure.</summary>
    [ObservableProperty] private bool _isError;

    [ObservableProperty] private bool _selectAll;

    /// <summary>The bill the cursor (and the next bill to open) is on.</summary>
    [ObservableProperty] private BillListRow? _selectedRow;

    /// <summary>The fetched listing. <see cref="Rows"/> is this filtered by the search box.</summary>
    private readonly List<BillListRow> _all = [];

    /// <summary>What the view draws and ticks.</summary>
    public ObservableCollection<BillListRow> Rows { get; } = [];

    public BillListViewModel(IElraTroClient client) => _client = client;

    /// <summary>Prints (or, with the flag set, previews) the given bills and returns the line
    /// to show under the range.</summary>
    public Func<IReadOnlyList<Guid>, bool, Task<string>>? PrintMany { get; set; }

    /// <summary>
    /// Sends the ticked bill (or, with nothing ticked, the one under the cursor). One bill at a time.
    /// </summary>
    public Func<Guid, Task>? ShareBill { get; set; }

    [RelayCommand]
    public async Task ShareSelectedAsync()
    {
        // Only ticked bills that are not cancelled can be sent, so a ticked cancelled bill never
        // counts towards the "one at a time" check.
        var sent = _all.Where(r => r.IsSelected && !r.IsCancelled).ToList();
        // The ticks decide whenever any bill is ticked, and then only if exactly one is ticked.
        // With nothing ticked, the cursor bill is sent when it is not cancelled.
        var one = sent.Count == 1 ? sent[0]
            : sent.Count == 0 && SelectedRow is { IsCancelled: false } open ? open : null;
        if (one is null)
        {
            SetMessage(sent.Count > 1
                ? "Select one bill to send (bills go one at a time)."
                : "Select the bill to send.", true);
            return;
        }
        if (ShareBill is null)
        {
            SetMessage("Sending is not available here.", true);
            return;
        }
        try { await ShareBill(one.Id); }
        catch (Exception ex) { SetMessage("Could not send: " + ErpApi.Friendly(ex), true); }
    }

    /// <summary>Raised when a bill is chosen, with the voucher to open. The listing closes
    /// first.</summary>
    public event Action<Guid>? BillOpened;

    /// <summary>How many bills are ticked.</summary>
    public int SelectedCount => _all.Count(r => r.IsSelected);

    /// <summary>The footer's left text: how many ticked and their total, or a hint to tick.</summary>
    public string SelectionText => SelectedCount == 0
        ? "Tick the bills to print"
        : $"{SelectedCount} selected · ₹{_all.Where(r => r.IsSelected).Sum(r => r.Amount):N2}";

    /// <summary>True when something is ticked.</summary>
    public bool HasSelection => SelectedCount > 0;

    // ---------------------------------------------------------------- open / load

    /// <summary>Shows the bills of one voucher type over the date range. <paramref name="day"/>
    /// opens the range as that day (today when not given).</summary>
    public async Task OpenAsync(Guid companyId, Guid? voucherTypeId, string title, DateOnly? day = null)
    {
        _companyId = companyId;
        _voucherTypeId = voucherTypeId;
        Title = title;
        var date = (day ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue);
        FromDate = new DateTimeOffset(date);
        ToDate = new DateTimeOffset(date);
        Search = string.Empty;
        IsOpen = true;
        await LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Nothing loads until a company has been set through OpenAsync.
        if (_companyId == Guid.Empty) return;

        // Only the calendar day is sent; the time of day is dropped.
        DateOnly? from = FromDate?.Date is { } f ? DateOnly.FromDateTime(f) : null;
        DateOnly? to = ToDate?.Date is { } t ? DateOnly.FromDateTime(t) : null;
        // An empty date on either side skips this check and leaves that end of the range open.
        if (from.HasValue && to.HasValue && from.Value > to.Value)
        {
            SetMessage("The From date is after the To date.", true);
            return;
        }

        IsLoading = true;
        SetMessage("Loading bills...", false);
        try
        {
            var bills = new List<VoucherListItemDto>();
            var page = 1;
            // The count is checked before each fetch. Pages of 500 reach the ceiling after ten
            // fetches with exactly 5,000 bills.
            while (bills.Count < MaxBills)
            {
                var part = await _client.Vouchers.GetVouchersAsync(
                    _companyId, from, to, _voucherTypeId, page, PageSize);
                bills.AddRange(part.Items);
                // A short page is the last page; the total is the stop otherwise.
                if (part.Items.Count < PageSize || bills.Count >= part.TotalCount) break;
                page++;
            }

            // Old rows are unhooked so that ticks on discarded rows no longer reach the footer.
            foreach (var old in _all) old.PropertyChanged -= OnRowChanged;
            _all.Clear();
            foreach (var b in bills.OrderByDescending(b => b.VoucherDate)
                                    .ThenByDescending(b => b.VoucherNumber,
                                        StringComparer.OrdinalIgnoreCase))
            {
                var row = new BillListRow(b);
                row.PropertyChanged += OnRowChanged;
                _all.Add(row);
            }

            // The guard stops the reset from running the tick-all handler over the new rows.
            _syncingSelectAll = true;
            SelectAll = false;
            _syncingSelectAll = false;
            ApplyFilter();

            var live = _all.Where(r => !r.IsCancelled).ToList();
            // The count includes cancelled bills, but the rupee total adds only live ones.
            SetMessage(_all.Count == 0
                        ? "No bills in this period."
                        : $"{_all.Count} bill(s)"
                          + (bills.Count >= MaxBills ? $" (first {MaxBills})" : string.Empty)
                          + $" · ₹{live.Sum(r => r.Amount):N2}", false);
        }
        catch (Exception ex)
        {
            SetMessage("Could not load the bills: " + ErpApi.Friendly(ex), true);
        }
        finally
        {
            IsLoading = false;
            // The footer is refreshed even when loading fails, because the old rows may already
            // have been replaced.
            RaiseSelection();
        }
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes other than the tick, and ticks made by tick-all itself, are ignored so the two
        // handlers do not feed each other.
        if (e.PropertyName != nameof(BillListRow.IsSelected) || _syncingSelectAll) return;
        _syncingSelectAll = true;
        // "All" reflects only the visible, non-cancelled rows. An empty view is never "all", but a
        // view of only cancelled bills counts as all ticked.
        SelectAll = Rows.Count > 0 && Rows.Where(r => !r.IsCancelled).All(r => r.IsSelected);
        _syncingSelectAll = false;
        RaiseSelection();
    }

    partial void OnSelectAllChanged(bool value)
    {
        if (_syncingSelectAll) return;
        _syncingSelectAll = true;
        // Only rows the search shows are ticked or unticked. Hidden rows keep their ticks and
        // still count in the footer and in printing.
        foreach (var r in Rows.Where(r => !r.IsCancelled)) r.IsSelected = value;
        _syncingSelectAll = false;
        RaiseSelection();
    }

    /// <inheritdoc/>
    partial void OnSearchChanged(string value) => ApplyFilter();

    /// <summary>Draws <see cref="_all"/> narrowed by the search box: bill number or party.
    /// The first bill of the result is selected.</summary>
    private void ApplyFilter()
    {
        // A null search box is treated as empty, which shows every fetched bill.
        var q = Search?.Trim() ?? string.Empty;
        Rows.Clear();
        foreach (var r in _all.Where(r => q.Length == 0
                    || r.Number.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || r.Party.Contains(q, StringComparison.OrdinalIgnoreCase)))
            Rows.Add(r);
        // Every keystroke in the search box moves the cursor back to the first match, or to
        // nothing when none match.
        SelectedRow = Rows.FirstOrDefault();
    }

    // ---------------------------------------------------------------- messages

    /// <summary>Tells the view the selection count changed, so it can say "2 selected"
    /// and switch which action is the default.</summary>
    private void RaiseSelection()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionText));
        OnPropertyChanged(nameof(HasSelection));
    }

    private void SetMessage(string text, bool error)
    {
        Message = text;
        IsError = error;
    }

    // ---------------------------------------------------------------- range

    [RelayCommand]
    public void Today()
    {
        ToDate = FromDate = DateTimeOffset.Now.Date;
        // The load is not awaited; its own catch turns failures into the message line.
        _ = LoadAsync();
    }

    [RelayCommand]
    public void ThisMonth()
    {
        var now = DateTime.Today;
        // The range runs from the first of the current month to today.
        FromDate = new DateTimeOffset(new DateTime(now.Year, now.Month, 1));
        ToDate = DateTimeOffset.Now.Date;
        _ = LoadAsync();
    }

    // ---------------------------------------------------------------- print / open

    /// <summary>Prints what is ticked, else the bill under the cursor.</summary>
    [RelayCommand]
    public Task PrintSelectedAsync() => PrintAsync(preview: false);

    /// <summary>The same bills, previewed instead of printed.</summary>
    [RelayCommand]
    public Task PreviewSelectedAsync() => PrintAsync(preview: true);

    private async Task PrintAsync(bool preview)
    {
        // Printing runs oldest first, the reverse of the on-screen order, with number breaking
        // ties within a day.
        var ticked = _all
            .Where(r => r.IsSelected && !r.IsCancelled)
            .OrderBy(r => r.Bill.VoucherDate)
            .ThenBy(r => r.Number, StringComparer.OrdinalIgnoreCase)
            .Select(r => r.Id)
            .ToList();
        if (ticked.Count == 0)
        {
            // The selected row doubles as the bill cursor; a cancelled bill cannot print.
            if (SelectedRow is { IsCancelled: false } one) ticked.Add(one.Id);
        }
        if (ticked.Count == 0)
        {
            SetMessage("Tick the bills to print (or select one).", true);
            return;
        }
        if (PrintMany is null)
        {
            SetMessage("Printing is not available here.", true);
            return;
        }

        // The busy flag stays set for the whole print or preview, including when it fails.
        IsLoading = true;
        try
        {
            SetMessage(await PrintMany(ticked, preview), false);
        }
        catch (Exception ex)
        {
            SetMessage((preview ? "Preview" : "Print") + " failed: " + ErpApi.Friendly(ex), true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Closes the listing and opens the given bill, else the one under the cursor.</summary>
    [RelayCommand]
    public void OpenBill(BillListRow? row)
    {
        row ??= SelectedRow;
        // A cancelled bill can still be opened; only ticking, sending and printing skip it.
        if (row is null) return;
        // The listing closes before the event fires, so a handler opening the bill finds the list
        // already shut.
        IsOpen = false;
        BillOpened?.Invoke(row.Id);
    }

    /// <summary>Closes without opening a bill.</summary>
    [RelayCommand]
    public void Close() => IsOpen = false;

    /// <summary>Escape closes the listing; Down/Up move one bill; outside a text box Enter
    /// opens the bill and Space ticks it. Returns whether the key was handled.</summary>
    public bool HandleKey(Avalonia.Input.Key key, bool inTextInput)
    {
        switch (key)
        {
            case Avalonia.Input.Key.Escape:
                Close();
                return true;
            case Avalonia.Input.Key.Down:
                Move(1);
                return true;
            case Avalonia.Input.Key.Up:
                Move(-1);
                return true;
            case Avalonia.Input.Key.Enter when !inTextInput:
                OpenBill(null);
                return true;
            case Avalonia.Input.Key.Space when !inTextInput:
                // Space over a cancelled bill is not handled, so it reaches the focused control
                // instead.
                if (SelectedRow is { IsCancelled: false } row)
                {
                    row.IsSelected = !row.IsSelected;
                    return true;
                }
                break;
        }
        return false;
    }

    /// <summary>Moves the selection one bill up (<c>by</c> -1) or down (<c>by</c> 1).</summary>
    private void Move(int by)
    {
        if (Rows.Count == 0) return;
        // With no cursor, Down lands on the first bill and Up also clamps to the first.
        var at = SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow);
        // The cursor stops at either end rather than wrapping around.
        SelectedRow = Rows[Math.Clamp(at + by, 0, Rows.Count - 1)];
    }
}

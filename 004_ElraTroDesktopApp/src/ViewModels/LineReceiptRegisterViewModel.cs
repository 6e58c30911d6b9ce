/*
 * Lists line receipts (route collections) for the active company between From and To. The chosen
 * status is mapped to a server value, and each summary returned is wrapped in a LineReceiptListRow
 * and held in _all. Apply filters _all by the trimmed Search text into Rows, restores the previous
 * selection by Id, and rebuilds TotalsText. A StatusFilter change reloads from the server, while a
 * Search change only refilters locally. New raises RequestNew for the view to act on.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.RouteCollections;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One line receipt in the register grid.</summary>
public sealed record LineReceiptListRow(RouteCollectionSummaryDto Item)
{
    public Guid Id => Item.Id;
    public string Number => Item.Number;
    public string DateText => Item.CollectionDate.ToString("dd-MM-yyyy");
    public string StatusText => RouteCollectionPrint.StatusLabel(Item.Status);
    /// <summary>
    /// Missing values show as "—", and the text search in Apply also matches against that
    /// placeholder.
    /// </summary>
    public string Route => Item.RouteName ?? "—";
    public string LoadSheet => Item.LoadSheetNumber ?? "—";
    public string Collector => Item.CollectorName;
    public int Customers => Item.CustomerCount;
    public string AmountText => RouteCollectionRules.Money(Item.TotalAmount);
    public string Receipt => Item.ReceiptVoucherNumber ?? "—";

    /// <summary>
    /// Shows "—" when there is no hand-over time; otherwise it shows the recipient and amount, with
    /// a missing amount formatted as 0.
    /// </summary>
    public string HandedOver => Item.HandedOverAtUtc is null
        ? "—"
        : Item.HandedOverTo + " · " + RouteCollectionRules.Money(Item.HandedOverAmount ?? 0m);
}

/// <summary>
/// Line Receipt register: the company's route collections for a date range,
/// filtered by status on the server and by free text locally.
/// </summary>
public partial class LineReceiptRegisterViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    [ObservableProperty]
    private DateOnly _from;

    [ObservableProperty]
    private DateOnly _to;

    [ObservableProperty]
    private string _statusFilter;

    [ObservableProperty]
    private LineReceiptListRow? _selected;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _totalsText;

    /// <summary>Everything the server returned for the current range and status, before the text search.</summary>
    private List<LineReceiptListRow> _all = [];

    public IReadOnlyList<string> StatusOptions { get; } = ["All", "With line manager", "Handed over", "Cancelled"];

    public ObservableCollection<LineReceiptListRow> Rows { get; } = [];

    [ObservableProperty]
    private string _search = string.Empty;

    public LineReceiptRegisterViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;

        // The default range covers the last seven days plus today: a Today of the 10th gives From
        // the 3rd and To the 10th. The backing fields are set directly, so no change handler runs
        // and no load starts while the object is being built.
        var today = DateOnly.FromDateTime(DateTime.Today);
        _from = today.AddDays(-7);
        _to = today;
        _statusFilter = StatusOptions[0];
    }

    /// <summary>Raised when the user asks for a new line receipt.</summary>
    public event Action? RequestNew;

    /// <summary>
    /// Falls back to Guid.Empty when no active company is stored, and LoadAsync treats that as "no
    /// company open".
    /// </summary>
    public Guid Company => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;

    public bool CanHandOver => UserRights.Has(_settings, "Vouchers.Approve");

    public bool CanCancel => UserRights.Has(_settings, "Vouchers.Delete");

    public HttpClient Http => _client.HttpClient;

    public string CompanyName => _settings.Get<string>("ActiveCompanyName", null) ?? string.Empty;

    /// <summary>
    /// Fire-and-forget reload; LoadAsync catches its own failures and reports them through
    /// ErrorMessage.
    /// </summary>
    partial void OnStatusFilterChanged(string value) => _ = LoadAsync();

    partial void OnSearchChanged(string value) => Apply();

    [RelayCommand]
    public async Task LoadAsync()
    {
        // These guards run before IsLoading is set, so an invalid request leaves _all and Rows as
        // they were.
        if (Company == Guid.Empty)
        {
            ErrorMessage = "Open a company first.";
            return;
        }

        if (From > To)
        {
            ErrorMessage = "The From date must be on or before the To date.";
            return;
        }

        // Matches by position in StatusOptions, so reordering that list changes the mapping; "All"
        // passes null as the status.
        var status = StatusFilter == StatusOptions[1] ? "Collected"
            : StatusFilter == StatusOptions[2] ? "HandedOver"
            : StatusFilter == StatusOptions[3] ? "Cancelled"
            : null;

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var loaded = await RouteCollectionApis.RouteCollectionsAsync(_client.HttpClient, Company, From, To, null, status);
            // Replaces the whole unfiltered set, then refilters so that Rows and the totals
            // reflect the new data.
            _all = loaded.Select(x => new LineReceiptListRow(x)).ToList();
            Apply();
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

    private void Apply()
    {
        var q = (Search ?? string.Empty).Trim();
        // The selected Id is captured before Rows is cleared; if that row is no longer visible,
        // Selected becomes null.
        var keep = Selected?.Id;

        Rows.Clear();
        foreach (var r in _all.Where(r => q.Length == 0
                     || r.Number.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || r.Collector.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || r.Route.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || r.Receipt.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || r.LoadSheet.Contains(q, StringComparison.OrdinalIgnoreCase)))
            Rows.Add(r);

        Selected = Rows.FirstOrDefault(r => keep.HasValue && r.Id == keep.Value);

        // The count includes cancelled rows but the sums do not. For example, rows of 100
        // Collected, 50 HandedOver (50 handed) and 30 Cancelled give a count of 3, collected 150,
        // with line managers 100 and handed over 50.
        var live = Rows.Where(r => r.Item.Status != "Cancelled").ToList();
        TotalsText = $"{Rows.Count} line receipt(s) · collected Rs. {RouteCollectionRules.Money(live.Sum(r => r.Item.TotalAmount))}"
            + $" · with line managers Rs. {RouteCollectionRules.Money(live.Where(r => r.Item.Status == "Collected").Sum(r => r.Item.TotalAmount))}"
            + $" · handed over Rs. {RouteCollectionRules.Money(live.Sum(r => r.Item.HandedOverAmount ?? 0m))}";
    }

    [RelayCommand]
    public void New() => RequestNew?.Invoke();
}

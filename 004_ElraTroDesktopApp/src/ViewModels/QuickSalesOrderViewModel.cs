using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Orders;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Fast order entry: pick the party, search one box, tap items until the order is done (doc 24, #13).
/// Money arithmetic is the pure core <see cref="QuickOrder"/>; this only talks to the API.
/// </summary>
public partial class QuickSalesOrderViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    public QuickSalesOrderViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    [ObservableProperty] private LineReceiptSource? _party;
    [ObservableProperty] private string _itemQuery = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _savedMessage;
    [ObservableProperty] private string _totalsText = "No items yet";
    [ObservableProperty] private string? _pricingText;
    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private bool _canSave;

    /// <summary>The customer ledgers to choose from.</summary>
    public ObservableCollection<LineReceiptSource> Parties { get; } = [];

    /// <summary>The order's lines.</summary>
    public ObservableCollection<QuickOrderLine> Lines { get; } = [];

    /// <summary>Live filter results under the search box.</summary>
    public ObservableCollection<QuickOrderItem> Matches { get; } = [];

    /// <summary>The first twelve active starred items.</summary>
    public ObservableCollection<QuickOrderItem> Favourites { get; } = [];

    /// <summary>
    /// Fire-and-forget; LoadPricingAsync catches errors from the pricing call itself.
    /// </summary>
    partial void OnPartyChanged(LineReceiptSource? value) => _ = LoadPricingAsync(value);

    partial void OnItemQueryChanged(string value) => RefreshMatches();

    /// <summary>
    /// CanSave depends on IsSaving, so it is recomputed when saving starts and ends.
    /// </summary>
    partial void OnIsSavingChanged(bool value) => Recalc();

    /// <summary>
    /// Parties are ledgers under the Sundry Debtor groups, so narrow by group, not by name.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty) { ErrorMessage = "Open a company first."; return; }
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Voucher types are configured per company, not a baseline GUID.
            var orderType = (await _client.VoucherTypes.GetAllAsync(CompanyId)).ToList();
            var salesOrder = orderType.Where(t => t.Category == VoucherCategory.SalesOrder && t.IsActive).ToList();
            // The active default Sales Order type is preferred, then any active one; with none,
            // saving stays blocked by Problem().
            _orderTypeId = (salesOrder.FirstOrDefault(t => t.IsDefault)
                ?? salesOrder.FirstOrDefault())?.Id;
            if (_orderTypeId is null)
                ErrorMessage = "No Sales Order voucher type - add one in Voucher Types first.";
            var debtors = SalesmanAssignmentViewModel.DebtorGroupIds(await _client.AccountGroups.GetAllAsync(CompanyId));
            Parties.Clear();
            _partyNames.Clear();
            // Fetch the whole ledgers master in one page of up to 100,000
            var ledgers = await _client.Ledgers.GetAllAsync(CompanyId, 1, 100000);
            foreach (var l in ledgers.Items
                         .Where(l => l.IsActive && debtors.Contains(l.AccountGroupId))
                         .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Keeps the bare ledger name, because the display text may have the phone number
                // appended.
                _partyNames[l.Id] = l.Name;
                Parties.Add(new LineReceiptSource(l.Id, string.IsNullOrWhiteSpace(l.PhoneNumber)
                    ? l.Name : $"{l.Name} · {l.PhoneNumber}", false));
            }
            // Fetch WHOLE stock items master
            var items = await _client.Inventory.GetStockItemsAsync(CompanyId);
            _items = items.Select(i => new QuickOrderItem(i.Id, i.Name, i.SalesRate, i.GstRatePercent, i.IsActive,
                i.Barcode, i.PartNumber, i.Aliases, i.IsFavorite, i.UnitSymbol))
                .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            Favourites.Clear();
            // Favourites follow the name order of _items, so the first twelve are alphabetical.
            foreach (var fav in _items.Where(i => i.IsFavorite && i.IsActive).Take(12)) Favourites.Add(fav);
            RefreshMatches();
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally
        {
            IsLoading = false;
            // Runs even after a failure, so CanSave and the totals reflect whatever did load.
            Recalc();
        }
    }

    private List<QuickOrderItem> _items = [];

    // Which pricing request is the latest one asked.
    private int _pricingVersion;
    private Guid? _orderTypeId;
    private QuickOrderPricing? _pricing;

    /// <summary>Quote what this party pays and reprice the lines already on the order.</summary>
    private async Task LoadPricingAsync(LineReceiptSource? party)
    {
        // Each call takes a new version, so a slower reply for an earlier party is dropped and can
        // never overwrite the pricing of the party chosen later.
        var version = ++_pricingVersion;
        _pricing = null;
        PricingText = null;
        if (party is not null && CompanyId != Guid.Empty)
        {
            try
            {
                var quote = await ErpApi.GetAsync<PricingReply>(_client.HttpClient,
                    $"api/v1/companies/{CompanyId}/sales-orders/customers/{party.Id}/pricing?voucherDate={Today:yyyy-MM-dd}");
                if (version != _pricingVersion) return;
                _pricing = quote is null
                    ? null
                    : new QuickOrderPricing(quote.ItemRates, quote.LastBilledRates);
                // A null reply also lands on the "no price list" text.
                PricingText = quote is { HasActiveSlab: true }
                    ? $"Price list: {quote.SlabName ?? "active"}"
                    : "No price list - last billed or item rates";
            }
            catch
            {
                if (version == _pricingVersion)
                    PricingText = "Could not read the party's prices - item rates used";
            }
        }

        // A stale call stops here too, so only the latest party's pricing reprices the rows.
        if (version != _pricingVersion) return;
        // Switching party reprices what is already on the sheet, not only new entries.
        _rows = QuickOrder.Reprice(_rows, _items, _pricing);
        Rebuild();
    }

    private void RefreshMatches()
    {
        Matches.Clear();
        if (string.IsNullOrWhiteSpace(ItemQuery)) return;
        // Capped at 20 matches; an empty or blank query clears the list.
        foreach (var item in QuickOrder.Search(_items, ItemQuery, 20)) Matches.Add(item);
    }

    /// <summary>Tap an item: it lands at qty 1, or the existing line quantity goes up.</summary>
    [RelayCommand]
    public void Pick(QuickOrderItem? item)
    {
        if (item is null) return;
        _rows = QuickOrder.AddItem(_rows, item, _pricing);
        ItemQuery = string.Empty;
        Rebuild();
    }

    /// <summary>Barcode scanners type the code and send Enter: pick the single best match.</summary>
    public void PickBest() => Pick(Matches.FirstOrDefault());

    /// <summary>From the grid (doc 25): <c>q</c> 0 removes the line.</summary>
    internal void SetQuantity(Guid itemId, decimal q)
    {
        // Our own Rebuild() fills the rows; the grid writes back while the box still holds the old
        // text (qty cell value blanks the rate cell first), which would drop the rate edit on every
        // keystroke. A row with no sale (q <= 0) carries no rate to lose, so it stays removable.
        if (_rebuilding) return;
        var current = _rows.FirstOrDefault(r => r.StockItemId == itemId);
        // The grid writes the value back after each rebuild; rounding to three places the way the
        // row stores it lets an unchanged value return early. A quantity of 0 or below always goes
        // through, so the line can be removed.
        if (current is null || (q > 0 && Math.Round(q, 3, MidpointRounding.AwayFromZero) == current.Quantity)) return;
        _rows = QuickOrder.SetQuantity(_rows, itemId, q);
        Rebuild();
    }

    internal void SetRate(Guid itemId, decimal rate)
    {
        if (_rebuilding) return;
        var current = _rows.FirstOrDefault(r => r.StockItemId == itemId);
        // This matches the stored rate at two places, so a write-back of the same rate returns
        // early, e.g. 12.345 rounds to 12.35 and equals a stored 12.35.
        var validated = rate > 0 ? Math.Round(rate, 2, MidpointRounding.AwayFromZero) : 0m;
        if (current is null || validated == current.Rate) return;
        // The raw rate is passed on; QuickOrder applies its own rounding and zero rule.
        _rows = QuickOrder.SetRate(_rows, itemId, rate);
        Rebuild();
    }

    [RelayCommand]
    public void Remove(QuickOrderLine? line)
    {
        // A quantity of 0 is the removal path in SetQuantity.
        if (line is not null) SetQuantity(line.ItemId, 0);
    }

    private bool _rebuilding;

    private void Rebuild()
    {
        var itemById = _items.ToDictionary(i => i.Id);
        // Set in try/finally so a failure while rebuilding never leaves edits from the grid
        // ignored for good.
        _rebuilding = true;
        try
        {
            Lines.Clear();
            foreach (var row in _rows)
                if (itemById.TryGetValue(row.StockItemId, out var item)) Lines.Add(new QuickOrderLine(this, row, item));
        }
        finally { _rebuilding = false; }
        Recalc();
    }

    private string? Problem()
    {
        if (_orderTypeId is null)
            return "No Sales Order voucher type - add one in Voucher Types first.";
        if (Party is null) return "Choose the party.";
        if (_rows.Count == 0) return "Add at least one item.";
        // A row with a zero or negative rate blocks saving, and its item is named in the message.
        var noRate = _rows.Where(r => r.Rate <= 0)
            .Select(r => _items.FirstOrDefault(i => i.Id == r.StockItemId)?.Name ?? "an item").ToList();
        return noRate.Count == 0 ? null : "Enter a rate for " + string.Join(", ", noRate)
            + " - it has no price-list or sales rate.";
    }

    private void Recalc()
    {
        var (sub, gst, total, count, qty) = QuickOrder.Totals(_rows, _items);
        // Indian grouping for N2, e.g. 1234567.5 shows as 12,34,567.50.
        var culture = CultureInfo.GetCultureInfo("en-IN");
        TotalsText = count == 0
            ? "No items yet"
            : $"{count} item(s) · qty {qty:0.###} · Rs. {sub.ToString("N2", culture)} + GST {gst.ToString("N2", culture)} = Rs. {total.ToString("N2", culture)}";
        // Problem() is checked on every recalc, so the save button tracks party, lines and rates.
        CanSave = Problem() is null && !IsSaving;
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        var problem = Problem();
        // Guards the command even when called while CanSave is false.
        if (problem is not null) { ErrorMessage = problem; return; }
        IsSaving = true;
        ErrorMessage = null;
        try
        {
            var party = Party!;
            var lines = _rows.Select(r => new VoucherItemLineInput(r.StockItemId, r.Quantity, r.Rate,
                QuickOrder.LineAmount(r), null, false)).ToList();
            // Falls back to the display name when the ledger name is unknown.
            var partyName = _partyNames.GetValueOrDefault(party.Id, party.Name);
            var voucher = await _client.Vouchers.CreateAsync(CompanyId, new CreateVoucherCommand(
                CompanyId, _orderTypeId!.Value, Today, string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
                null, null, _attemptKey,
                [], lines, partyName, null, null, null, true,
                null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null,
                null, null, null, party.Id, null, null,
                null, true, null));
            SavedMessage = $"Sales Order {voucher.VoucherNumber} saved for {partyName}.";
            // The party is kept for the next order, and so is the saved message.
            StartNew(keepParty: true);
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    public void StartNew(bool keepParty = false)
    {
        _rows = [];
        Note = string.Empty;
        // A new order gets a new attempt key.
        _attemptKey = Guid.NewGuid();
        if (!keepParty)
        {
            Party = null;
            SavedMessage = null;
        }
        Rebuild();
    }

    /// <summary>The order's rows as entered.</summary>
    private List<QuickOrderRow> _rows = [];

    private Guid _attemptKey = Guid.NewGuid();
    private readonly Dictionary<Guid, string> _partyNames = [];

    /// <summary>The pricing endpoint's reply shape (Sales-party doc 24).</summary>
    private sealed record PricingReply(
        Dictionary<Guid, decimal> ItemRates,
        Dictionary<Guid, decimal> LastBilledRates,
        string? SlabName,
        bool HasActiveSlab);
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core.Pos;
using ElraTro.Desktop.Core.Tax;
using ElraTro.Desktop.Sync;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.CostCentres.Dtos;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using ElraTro.Licensing;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    // The movable entry columns of the item grid, by column number and header.
    private static readonly ItemColumnEntry[] MovableItemColumns =
    [
        new(2, "HSN / SAC"), new(3, "Stock"), new(4, "Qty"),
        new(5, "Free qty"), new(6, "Unit"), new(7, "Alt qty"), new(9, "Rate"),
        new(10, "Incl. rate"), new(11, "DP / LPP"),
        new(12, "Disc %"), new(13, "Disc ₹"), new(14, "Amount"),
        new(15, "Net amount"), new(16, "GST / tax"),
        new(17, "Item description"),
    ];
    /// <summary>
    /// These are the column numbers alone, in the same order as MovableItemColumns.
    /// </summary>
    private static readonly int[] MovableColumnNumbers = MovableItemColumns.Select(c => c.Column).ToArray();

    private static readonly object CacheLock = new();
    private static System.Threading.Tasks.Task<MasterSnapshot>? _snapshotTask;
    private static System.DateTime _cacheAt;
    private static System.Guid _cacheCompany;
    private static readonly System.TimeSpan CacheTtl = System.TimeSpan.FromMinutes(5);

    /// <summary>
    /// Called when the masters change on the server (AuthTokenHandler.MastersChanged).
    /// Drops this session's cached ledger/voucher-type/group lists, stock items and
    /// rate history, so the next voucher fetches fresh data.
    /// </summary>
    public static void InvalidateMasterCaches()
    {
        // Clearing the slots only makes the next Get*Task call start a new fetch. A caller already
        // awaiting an old task still receives the old result.
        lock (CacheLock)
        {
            _snapshotTask = null;
            _stockTask = null;
            _historyTask = null;
        }
    }

    /// <summary>Drop only the stock-item cache (and the rate history with it): the next voucher re-fetches the item masters.</summary>
    public static void InvalidateStockCache()
    {
        // The rate history is cleared together with the stock items so a new item list is never
        // paired with rates cached for the previous one.
        lock (CacheLock) { _stockTask = null; _historyTask = null; }
    }
    private static System.Threading.Tasks.Task<ItemHistoryRates>? _historyTask;
    private static System.Guid _historyCompany;
    private static System.DateTime _historyAt;

    /// <summary>The company's item-rate history, cached per company for the stock lifetime.</summary>
    private System.Threading.Tasks.Task<ItemHistoryRates> GetHistoryTask(System.Guid companyId)
    {
        lock (CacheLock)
        {
            // Same rule as the snapshot cache, but with the sixty-second stock lifetime, so the
            // rate history expires together with the stock items it describes.
            if (_historyTask is null || _historyCompany != companyId
                || System.DateTime.UtcNow - _historyAt >= StockTtl
                || (_historyTask.IsFaulted || _historyTask.IsCanceled))
            {
                _historyCompany = companyId;
                _historyAt = System.DateTime.UtcNow;
                _historyTask = LoadHistoryRatesAsync(_client, companyId);
            }
            return _historyTask;
        }
    }

    private static async System.Threading.Tasks.Task<ItemHistoryRates> LoadHistoryRatesAsync(
        ElraTro.Desktop.Client.Apis.IElraTroClient client, System.Guid companyId)
    {
        var all = client.Inventory.GetItemHistoryRatesAsync(companyId, false);
        var purchase = client.Inventory.GetItemHistoryRatesAsync(companyId, true);
        // Both requests are started before either is awaited, so they run concurrently.
        return new ItemHistoryRates(await all, await purchase);
    }

    /// <summary>The starting rate of a new item line, by voucher category.</summary>
    private decimal StartingRate(StockItemDto item)
    {
        // Manufacturing takes the purchase rate and falls back to the opening stock rate when the
        // purchase rate is zero or negative.
        if (IsManufacturingMode)
            return item.PurchaseRate > 0 ? item.PurchaseRate : item.OpeningStockRate;
        switch (SelectedVoucherType?.Category)
        {
            case VoucherCategory.Purchase:
                // The party's last rate, the company purchase history and the item's purchase rate
                // are handed to ItemRateResolver in that order.
                return ItemRateResolver.ForPurchase(PartyLastRate(item.Id)?.Rate,
                    _historyRates.PurchaseRate(item.Id), item.PurchaseRate).Rate;
            case VoucherCategory.CreditNote: case VoucherCategory.DebitNote:
                return item.PurchaseRate;
            case VoucherCategory.Sales: case VoucherCategory.Quotation:
                return ItemRateResolver.ForSale(PartySlabRate(item.Id), PartyLastRate(item.Id)?.Rate,
                    _historyRates.SaleRate(item.Id), item.SalesRate).Rate;
            case VoucherCategory.StockJournal:
                // A party slab rate is used when one exists, and the item's sales rate otherwise.
                return PartySlabRate(item.Id) ?? item.SalesRate;
            default:
                return item.SalesRate;
        }
    }
    private static System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyCollection<StockItemDto>>? _stockTask;
    private static System.Guid _stockCompany;
    private static System.DateTime _stockAt;
    private static readonly System.TimeSpan StockTtl = System.TimeSpan.FromSeconds(60);
    public static readonly string[] VehicleTypes = ["", "Regular", "Over Dimensional Cargo"];

    private static readonly string[] TransportFields =
        ["TransportMode", "DistanceKm", "VehicleNumber", "VehicleType",
         "TransporterId", "TransporterName", "TransportDocNo", "TransportDocDate",
         "DispatchFromAddress", "DispatchFromState", "DispatchFromPincode"];

    private static readonly string[] PartyAddressFields =
        ["BuyerName", "BuyerAddress", "BuyerState", "BuyerGstin", "BuyerPincode", "BuyerPhoneNumber",
         "ConsigneeName", "ConsigneeAddress", "ConsigneeState", "ConsigneeGstin", "ConsigneePincode", "ConsigneePhoneNumber"];

    private static readonly string[] ImportNameHeaders = ["stock item name", "item name", "item description", "stock item description", "item", "description", "particulars", "product name", "product", "alias", "item code", "code", "item code / alias", "part number", "part no", "part no.", "barcode", "uan code", "uan"];
    private static readonly string[] ImportQtyHeaders = ["quantity", "qty", "qty.", "physical qty"];
    private static readonly string[] ImportUnitHeaders = ["unit (main or alternate)", "unit", "uom", "unit type", "units"];
    private static readonly string[] ImportFreeHeaders = ["free qty", "free quantity", "free", "free qty."];
    private static readonly string[] ImportInclHeaders = ["rate inclusive of tax", "rate incl. tax", "rate incl tax",
        "inclusive rate", "incl. rate", "incl rate", "rate (incl. tax)", "rate (inclusive of tax)", "mrp rate"];
    private static readonly string[] ImportDiscPctHeaders = ["discount %", "disc %", "disc%", "discount%",
        "discount percent", "discount (%)", "disc. %"];
    private static readonly string[] ImportDiscValueHeaders = ["discount value", "disc value", "discount amount",
        "disc amount", "discount (rs)", "discount rs", "discount", "disc"];
    private static readonly string[] ImportNarrationHeaders = ["narration", "remarks", "remark", "note", "line narration"];

    private static readonly HashSet<string> SummarySources =
        ["SelectedVoucherType", "VoucherDate", "VoucherNumber", "ReferenceNumber", "SelectedPartyLedger", "ItemLedger", "TaxLedger"];

    public static readonly string[] AfterSaveChoices = ["Print preview", "Print", "Don't print", "Ask each time"];

    static VoucherEntryViewModel()
    {
        // A static constructor subscribes exactly once for the process, so the handler never piles
        // up per instance.
        AuthTokenHandler.MastersChanged += InvalidateMasterCaches;
    }

    /// <summary>
    /// The remote masters for the CURRENT company, fetched as one unit so a
    /// single cache slot can serve any view model instance.
    /// </summary>
    private sealed record MasterSnapshot(
        IReadOnlyCollection<VoucherTypeDto> Types,
        List<LedgerDto> Ledgers,
        IReadOnlyCollection<AccountGroupDto>? Groups,
        string? CompanyState,
        IReadOnlyCollection<CostCentreDto> Centres);

    /// <summary>Timing diagnostic: elapsed milliseconds of every master fetch
    /// and the stock load go to %LocalAppData%/BranoRel/load-timing.log,
    /// so a slow voucher entry shows WHERE the time went.</summary>
    private static void DiagLog(string text)
    {
        // Logging failures are swallowed so that diagnostics never break a load.
        try
        {
            var dir = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BranoRel");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "load-timing.log"),
                $"{System.DateTime.Now:HH:mm:ss.fff}  {text}{System.Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>Times one awaited call and logs it by name.</summary>
    private static async System.Threading.Tasks.Task<T> Timed<T>(string what, System.Func<System.Threading.Tasks.Task<T>> call)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try { return await call(); }
        finally { DiagLog($"{what}: {sw.ElapsedMilliseconds} ms"); }
    }

    /// <summary>
    /// Start the masters fetch early and kick off the stock items; the returned
    /// task completes when the masters snapshot has arrived (successfully or not).
    /// A no-op without a company.
    /// </summary>
    public System.Threading.Tasks.Task WarmUpMastersAsync()
    {
        var cid = GetCompanyId();
        // No company means there is nothing to fetch. The empty Guid is also the check
        // LoadMastersAsync and FillStockAsync use.
        if (cid == System.Guid.Empty) return System.Threading.Tasks.Task.CompletedTask;
        try
        {
            var snapshot = GetSnapshotTask(cid);
            GetStockTask(cid);                       // kick the heavier fetch; consumed in LoadMastersAsync
            // The continuation swallows a faulted snapshot, so awaiting warm-up never throws.
            // LoadMastersAsync then sees the fault when it awaits the same cached task.
            return snapshot.ContinueWith(_ => { }, System.Threading.Tasks.TaskScheduler.Default);
        }
        catch { return System.Threading.Tasks.Task.CompletedTask; }
    }

    private System.Threading.Tasks.Task<MasterSnapshot> GetSnapshotTask(System.Guid companyId)
    {
        lock (CacheLock)
        {
            // The cached task is replaced when it is missing, belongs to another company, is at
            // least five minutes old, or ended faulted or canceled. A fetch still running is
            // shared, so concurrent view models await one request instead of starting their own.
            if (_snapshotTask is null || _cacheCompany != companyId || System.DateTime.UtcNow - _cacheAt >= CacheTtl
                || (_snapshotTask.IsFaulted || _snapshotTask.IsCanceled))   // don't cache a failed first attempt for 5 min
            {
                _cacheCompany = companyId;
                _cacheAt = System.DateTime.UtcNow;
                _snapshotTask = FetchSnapshotAsync(companyId);
            }
            return _snapshotTask;
        }
    }

    private System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyCollection<StockItemDto>> GetStockTask(System.Guid companyId)
    {
        lock (CacheLock)
        {
            // A faulted or canceled load is retried on the next call instead of being served until
            // the sixty seconds run out.
            if (_stockTask is null || _stockCompany != companyId || System.DateTime.UtcNow - _stockAt >= StockTtl
                || (_stockTask.IsFaulted || _stockTask.IsCanceled))
            {
                _stockCompany = companyId;
                _stockAt = System.DateTime.UtcNow;
                _stockTask = Timed("stock items", () => _client.Inventory.GetStockItemsAsync(companyId));
            }
            return _stockTask;
        }
    }

    private async System.Threading.Tasks.Task<MasterSnapshot> FetchSnapshotAsync(System.Guid companyId)
    {
        // The snapshot's wall time is the slowest leg because they run together.
        var typesTask = Timed("voucher types", () => _client.VoucherTypes.GetAllAsync(companyId));
        // ALL ledgers, not one page.
        var ledgersTask = Timed("ledgers (all pages)", () => _client.Ledgers.GetAllAsync(companyId, 1, 100000));
        // Account groups are optional — a failed call leaves them out.
        var groupsTask = Timed("account groups", () => _client.AccountGroups.GetAllAsync(companyId));
        var companyTask = Timed("company", () => _client.Companies.GetByIdAsync(companyId));
        var centresTask = Timed("cost centres", () => _client.CostCentres.GetCentresAsync(companyId));

        // Types, ledgers and cost centres are required, so a failure in any of them faults the
        // snapshot. Groups and the company state are tolerated as null.
        var types = await typesTask;
        var ledgers = await ledgersTask;
        IReadOnlyCollection<AccountGroupDto>? groups = null;
        // If this is null, LoadMastersAsync keeps the groups it already had.
        try { groups = await groupsTask; } catch { /* optional */ }
        string? state = null;
        try { state = (await companyTask).State; } catch { /* unavailable */ }
        IReadOnlyCollection<CostCentreDto> centres = await centresTask;

        return new MasterSnapshot(types, ledgers.Items.ToList(), groups, state, centres);
    }

    private static async System.Threading.Tasks.Task FillStockAsync(
        VoucherEntryViewModel vm, System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyCollection<StockItemDto>> task)
    {
        try
        {
            var stock = await task;
            // Items are cleared and added one at a time on the same collection instance, so any
            // binding to StockItems stays attached.
            vm.StockItems.Clear();
            foreach (var item in stock) vm.StockItems.Add(item);
            // The company's recently-entered rate history, loaded off the critical path.
            try { var cid = vm.GetCompanyId(); if (cid != System.Guid.Empty) vm._historyRates = await vm.GetHistoryTask(cid); }
            catch { /* non-critical */ }

            // Item groups feed the stock item dialog's group combo — loaded with the
            // items. Optional: a failed call just leaves the combo as it was.
            try
            {
                var cid = vm.GetCompanyId();
                if (cid != System.Guid.Empty)
                {
                    var groups = await vm._client.Inventory.GetItemGroupsAsync(cid);
                    vm.StockItemGroups.Clear();
                    foreach (var g in groups) vm.StockItemGroups.Add(g);
                }
            }
            catch { /* optional */ }

            // Items are in place. Quick stock-item selection waits for this flag,
            // not for MastersReady — masters can be ready while items are still loading.
            vm._stockReady = true;
            // The masters may have finished first. Refreshing here shows the quick items once both
            // are loaded, whichever order they arrive in.
            vm.RefreshQuickItems();  // masters may have beaten the stock
            vm.RefreshSetupWarning();
        }
        catch (System.Exception ex)
        {
            vm.ErrorMessage = "Could not load the item list: " + ex.Message;
        }
    }

    private async System.Threading.Tasks.Task LoadMastersAsync(bool waitForStock = false)
    {
        var companyId = GetCompanyId();
        if (companyId == System.Guid.Empty) return;
        try
        {
            // One cached request per cluster (types + ledgers + groups + company
            // + cost centres).
            var snapshot = await GetSnapshotTask(companyId);
            System.Threading.Tasks.Task stockTask;
            // Reuse a snapshot this view model already consumed: the lists are
            // already filled.
            if (!ReferenceEquals(snapshot, _appliedSnapshot))
            {
                _appliedSnapshot = snapshot;

            VoucherTypes.Clear();
            foreach (var t in snapshot.Types.Where(t => t.IsActive))
                VoucherTypes.Add(t);
            NoVoucherTypes = VoucherTypes.Count == 0;

            Ledgers.Clear();
            foreach (var l in snapshot.Ledgers) Ledgers.Add(l);
            if (snapshot.Groups != null) _groups = snapshot.Groups;
            _companyState = snapshot.CompanyState;

            // Refill the sub-lists the line editors use (cheap once Ledgers is
            // filled).
            Refill(CashBankLedgers, Ledgers.Where(l => InGroup(l, "Cash-in-Hand", "Bank Accounts")));
            // Manufacturing Expense ledgers.
            Refill(MfgExpenseChoices, Ledgers.Where(l => IsMfgCostLedger(this, l)));
            Refill(TaxLedgerChoices, Ledgers.Where(l => InGroup(l, "Duties & Taxes")));
            Refill(ChargeLedgerChoices, Ledgers.Where(l => InGroup(l, "Direct Expenses", "Indirect Expenses",
                "Direct Incomes", "Indirect Incomes", "Duties & Taxes")));
            // Clearing this makes the item ledger choices rebuild from the refilled Ledgers
            // instead of keeping entries from the previous list.
            _choicesFor = null;  // the item ledger choices must follow Ledgers too

            CostCentres.Clear();
            foreach (var c in snapshot.Centres) CostCentres.Add(c);

            } // first consumption of this snapshot

            // This is set before the stock arrives. Quick item selection waits on _stockReady
            // instead, which FillStockAsync sets.
            _mastersReady = true;

            // The stock is filled in the background unless waitForStock is set. A stock failure is
            // reported by FillStockAsync and is not caught by the handler below.
            stockTask = FillStockAsync(this, GetStockTask(companyId));
            if (waitForStock) await stockTask;
        }
        catch (System.Exception ex)
        {
            ErrorMessage = "Error loading masters: " + ex.Message;
        }
    }

    /// <summary>Show the accounting ledger lines (only meaningful in Item mode).</summary>
    public bool CanToggleAccounting => IsEditMode && IsItemInvoiceMode && !IsInventoryOnlyMode;
    public string AccountingToggleText => AccountingExpanded ? "▲ Hide accounting details"
        : $"▼ Show accounting details ({Lines.Count(l => l.LedgerId != System.Guid.Empty)} ledger lines)";

    /// <summary>
    /// For a loaded item invoice: picks the item ledger (first line on the item side in an
    /// item-ledger group) and the tax ledgers (Duties &amp; Taxes on the item side, TDS/TCS
    /// excluded; several of them become a proportional split), then infers the charges and
    /// the lines to carry through.
    /// </summary>
    private void InferInvoiceLedgers(VoucherDto v)
    {
        if (!IsItemInvoiceMode || IsInventoryOnlyMode) return;
        var itemGroups = ItemLedgerGroups();
        var itemSide = Opposite(PartySide);
        LedgerDto? itemLedger = null;
        var taxes = new List<(LedgerDto Ledger, decimal Amount)>();
        foreach (var line in v.Lines)
        {
            var led = Ledgers.FirstOrDefault(x => x.Id == line.LedgerId);
            if (led == null) continue;
            // Only the first item-side line in an item-ledger group is taken. Later ones are
            // ignored.
            if (itemLedger == null && line.Side == itemSide && InGroup(led, itemGroups))
                itemLedger = led;
            if (line.Side == itemSide && InGroup(led, "Duties & Taxes") && !IsTdsTcs(led))
            {
                var at = taxes.FindIndex(t => t.Ledger.Id == led.Id);
                // Repeated lines for the same tax ledger are summed into one entry.
                if (at >= 0) taxes[at] = (led, taxes[at].Amount + line.Amount);
                else taxes.Add((led, line.Amount));
            }
        }

        // If no line matched, the previously chosen item ledger is kept.
        _itemLedger = itemLedger ?? _itemLedger;
        _splitTax.Clear();
        if (taxes.Count > 0)
        {
            _taxLedger = taxes[0].Ledger;
            var total = taxes.Sum(t => t.Amount);
            // A split is built only for two or more tax ledgers with a positive total. For
            // example, amounts 90 and 90 give shares of 0.5 and 0.5. With one ledger, or a total
            // of zero or less, only _taxLedger is set and _splitTax stays empty.
            if (taxes.Count > 1 && total > 0)
                foreach (var t in taxes) _splitTax.Add((t.Ledger, t.Amount / total));
        }
        // Clearing _taxAuto keeps the inferred tax ledger from being replaced by automatic
        // selection.
        _taxAuto = false;

        // The pickers must hold the inferred ledgers, and the selection must be the pickers' own instance.
        if (_itemLedger != null && !ItemLedgerChoices.Any(l => l.Id == _itemLedger.Id))
            ItemLedgerChoices.Insert(0, _itemLedger);
        if (_taxLedger != null && !TaxLedgerChoices.Any(l => l.Id == _taxLedger.Id))
            TaxLedgerChoices.Insert(0, _taxLedger);
        // The choice lists may hold another instance with the same Id. Swapping in the list's own
        // instance lets the picker show the selection.
        if (_itemLedger != null) _itemLedger = ItemLedgerChoices.First(l => l.Id == _itemLedger.Id);
        if (_taxLedger != null) _taxLedger = TaxLedgerChoices.First(l => l.Id == _taxLedger.Id);

        OnPropertyChanged("ItemLedger");
        OnPropertyChanged("TaxLedger");
        OnPropertyChanged("TaxSplitNote");
        // InferCarryLines runs after InferCharges because it reads Charges to decide which ledgers
        // the invoice builds itself.
        InferCharges(v);
        InferCarryLines(v);
    }

    /// <summary>
    /// The loaded voucher's ledger lines that the item invoice doesn't build itself (not the
    /// party, item, tax or charge ledgers, not a payment line, round-off or TDS/TCS, not an
    /// item-ledger group) are kept to be carried through unchanged.
    /// </summary>
    private void InferCarryLines(VoucherDto v)
    {
        _carryLines.Clear();
        var owned = new HashSet<Guid>(Charges.Where(c => c.LedgerId != Guid.Empty).Select(c => c.LedgerId));
        if (SelectedPartyLedger != null) owned.Add(SelectedPartyLedger.Id);
        if (_itemLedger != null) owned.Add(_itemLedger.Id);
        if (_taxLedger != null) owned.Add(_taxLedger.Id);
        foreach (var split in _splitTax) owned.Add(split.Item1.Id);

        // The payment state is reset before scanning, so TakeEditPaymentLine starts fresh for each
        // loaded voucher.
        ResetEditPayment();
        foreach (var line in v.Lines)
        {
            if (owned.Contains(line.LedgerId)) continue;
            var ledger = Ledgers.FirstOrDefault(x => x.Id == line.LedgerId);
            var name = ledger?.Name ?? line.LedgerName ?? string.Empty;
            if (TakeEditPaymentLine(line, ledger)) continue;
            // Round-off and TDS/TCS lines are recognised by ledger name, matched
            // case-insensitively. The stored line name is used when the ledger is not in Ledgers.
            if (name.Contains("round", StringComparison.OrdinalIgnoreCase)
                || name.Contains("TDS", StringComparison.OrdinalIgnoreCase)
                || name.Contains("TCS", StringComparison.OrdinalIgnoreCase))
                continue;
            // The item-ledger group check needs a ledger found in Ledgers. An unknown ledger is
            // carried.
            if (ledger != null && InGroup(ledger, ItemLedgerGroups())) continue;
            _carryLines.Add(line);
        }
    }
}

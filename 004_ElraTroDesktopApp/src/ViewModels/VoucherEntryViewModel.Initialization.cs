/*
 * Holds the state of the voucher entry screen: header values, ledger and item pick lists, column
 * visibility, held bills, charges, manufacturing inputs and staged sync rows. The constructor
 * hooks the line collections so each added ledger line is tied to the shared Ledgers list and a
 * pending-bill loader, and totals are recalculated when its amount, side or ledger changes.
 * InitializeNewVoucherAsync resets the form while sync is suspended, reloads masters, picks a
 * voucher type and seeds empty rows. Only after that does it pick the tax ledger, sync item lines
 * and recalculate. Helper members choose the default voucher type, test group membership up the
 * parent chain, and decide party side and interstate status.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Pos;
using ElraTro.Desktop.Core.Session;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.CostCentres.Dtos;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Inventory.RateHistory;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    [ObservableProperty] private DateTimeOffset _voucherDate = DateTimeOffset.Now;

    [ObservableProperty] private decimal _manufacturingOutputQuantity = 1m;

    [ObservableProperty] private string _narrationCaption = "Voucher Narration";

    [ObservableProperty] private string _accountLabel = "Account (Cash/Bank)";
    [ObservableProperty] private string _particularsLabel = "Particulars";
    private BalanceType _accountSide = BalanceType.Credit;

    [ObservableProperty] private string _itemLedgerLabel = "Sales Account";

    [ObservableProperty] private string _partyLabel = "Party Ledger *";

    public ObservableCollection<LedgerDto> CashBankLedgers { get; } = new();
    public ObservableCollection<LedgerDto> PartyChoices { get; } = new();
    public ObservableCollection<LedgerDto> ItemLedgerChoices { get; } = new();
    public ObservableCollection<LedgerDto> TaxLedgerChoices { get; } = new();

    private IReadOnlyCollection<AccountGroupDto> _groups = Array.Empty<AccountGroupDto>();
    public ObservableCollection<VoucherTypeDto> VoucherTypes { get; } = new();
    public ObservableCollection<LedgerDto> Ledgers { get; } = new();
    public ObservableCollection<StockItemDto> StockItems { get; } = new();
    public ObservableCollection<CostCentreDto> CostCentres { get; } = new();

    public ObservableCollection<VoucherLineModel> Lines { get; } = new();

    public ObservableCollection<VoucherItemLineModel> ItemLines { get; } = new();

    [ObservableProperty] private bool _showColUom = true;
    [ObservableProperty] private bool _showColAltQty = true;
    [ObservableProperty] private bool _showColFreeQty = true;
    [ObservableProperty] private bool _showColRate = true;
    [ObservableProperty] private bool _showColDiscount = true;
    [ObservableProperty] private bool _showColTax = true;
    [ObservableProperty] private bool _showColAmount = true;

    public ObservableCollection<ItemColumnEntry> ItemColumnOrder { get; } = new(MovableItemColumns);
    /// <summary>
    /// Starts as the identity map 0 to 18, so column i shows in slot i until the array is replaced.
    /// </summary>
    public int[] ItemColumnMap { get; private set; } = Enumerable.Range(0, 19).ToArray();

    public ObservableCollection<StockItemGroupDto> StockItemGroups { get; } = new();
    public ObservableCollection<StockItemDto> QuickItems { get; } = new();
    public ObservableCollection<StockItemDto> QuickSuggestions { get; } = new();
    [ObservableProperty] private string _selectedQuickItemGroup = "FAVORITES";
    [ObservableProperty] private string _quickItemSearchText = string.Empty;

    /// <summary>
    /// Pairs each tax ledger with its percentage; it is cleared for every new voucher.
    /// </summary>
    private readonly List<(LedgerDto Ledger, decimal Percent)> _splitTax = new();
    private readonly List<VoucherLineDto> _carryLines = new();
    private ItemHistoryRates _historyRates = ItemHistoryRates.Empty;

    [ObservableProperty] private string _closeButtonText = "← Home (Esc)";

    public ObservableCollection<HeldBill> HeldBills { get; } = new();

    [ObservableProperty] private bool _shipToSameAsBuyer = true;

    public ObservableCollection<ChargeLineModel> Charges { get; } = new();

    public ObservableCollection<LedgerDto> ChargeLedgerChoices { get; } = new();
    /// <summary>
    /// A fixed list of locations; MfgLocation starts on its first entry.
    /// </summary>
    public IReadOnlyList<string> MfgLocations { get; } = new[]
        { "Finished Goods", "Raw Materials", "Main Location", "Scrap Yard", "Store Room", "Production Floor" };

    public ObservableCollection<MfgExpenseModel> MfgExpenses { get; } = new();

    public ObservableCollection<LedgerDto> MfgExpenseChoices { get; } = new();

    public ObservableCollection<BomDto> MfgBoms { get; } = new();

    [ObservableProperty] private string _mfgLocation = "Finished Goods";

    [ObservableProperty] private decimal _costAllocationPercent = 100m;
    private CustomerSlabRates _partySlab = CustomerSlabRates.None;

    /// <summary>
    /// Starts empty, so lookups find no last rate until the dictionary is replaced.
    /// </summary>
    private IReadOnlyDictionary<Guid, PartyLastRateDto> _partyRates =
        new Dictionary<Guid, PartyLastRateDto>();
    private PurchaseRateAlertSettingsDto _purchaseRateAlert =
        new(false, 0m);

    private List<SyncInboxRow> _allSyncInbox = new();
    public ObservableCollection<SyncInboxRow> StagedSyncVouchers { get; } = new();

    [ObservableProperty] private string _syncCentreSearchFilter = string.Empty;

    [ObservableProperty] private string _syncCentreStatusInfo = string.Empty;

    private readonly List<VoucherLineDto> _editFixedParts = new();

    private readonly Dictionary<Guid, decimal> _editOriginalQty = new();

    [ObservableProperty] private string _tenderChequeNo = string.Empty;
    [ObservableProperty] private string _tenderCouponCode = string.Empty;
    public CreditTenderSlot TenderReturn { get; } = new(CreditReferenceKind.SalesReturn);
    public CreditTenderSlot TenderExchange { get; } =
        new(CreditReferenceKind.Exchange);


    /// <summary>
    /// When no working-date service is given, new vouchers are dated with the current time. Column
    /// settings load before the collection handlers are hooked.
    /// </summary>
    public VoucherEntryViewModel(IElraTroClient client, ISettingsStore settings, IWorkingDateService? workingDate = null)
    {
        _client = client;
        _settings = settings;
        _workingDate = workingDate;
        LoadItemColumnSettings();
        Lines.CollectionChanged += (_, e) =>
        {
            // Clear and remove events carry no new items, so only additions are wired up.
            if (e.NewItems is null) return;
            foreach (VoucherLineModel line in e.NewItems)
            {
                // The ??= assignments keep a choice list or ledger the caller already set;
                // otherwise they fall back to the shared Ledgers list and the ledger whose Id
                // equals LedgerId.
                line.LedgerChoices ??= Ledgers;
                line.Ledger ??= Ledgers.FirstOrDefault(l => l.Id == line.LedgerId);
                // The loader reads the company id and VoucherDate each time it runs, so a later
                // date change affects later loads.
                line.PendingBillsLoader = async (ledgerId, ct) =>
                    await _client.Ledgers.GetPendingBillsAsync(
                        GetCompanyId(), ledgerId,
                        DateOnly.FromDateTime(VoucherDate.DateTime), ct);
                // Lines already marked against a reference fetch their pending bills at once; the
                // task is not awaited.
                if (line.IsAgainstRef)
                    _ = line.ReloadPendingBillsAsync();
                line.PropertyChanged += (_, pe) =>
                {
                    // Only these three properties feed the totals; other edits on a line do not
                    // trigger a recalculation.
                    if (pe.PropertyName is nameof(VoucherLineModel.Amount)
                        or nameof(VoucherLineModel.Side) or nameof(VoucherLineModel.LedgerId))
                        RecalculateTotals();
                };
            }
        };
        ItemLines.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is null) return;
            foreach (VoucherItemLineModel il in e.NewItems)
            {
                // The same fallback is used for item lines, but no change handler is attached
                // here.
                il.StockItemChoices ??= StockItems;
                il.StockItem ??= StockItems.FirstOrDefault(i => i.Id == il.StockItemId);
            }
        };
    }

    /// <summary>
    /// A missing setting yields Guid.Empty.
    /// </summary>
    private Guid GetCompanyId() => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;

    public async Task InitializeNewVoucherAsync(VoucherCategory? preferredCategory = null, Guid? preferredVoucherTypeId = null)
    {
        // These flags are set before any reset, so the assignments below run with sync suspended
        // and the form marked as untouched.
        _suspendSync = true;
        _userTouched = false;
        _cleanSignature = null;
        try
        {
            IsEditMode = false;
            BranchOwner = null;
            EditingVoucherId = null;
            VoucherDate = DefaultNewVoucherDate();
            VoucherNumber = null;
            ReferenceNumber = null;
            Narration = null;
            ErrorMessage = null;
            StatusMessage = null;
            ApplicableDate = null;
            _splitTax.Clear();
            _carryLines.Clear();
            // Clearing the list raises no notification, so the derived note is refreshed by hand.
            OnPropertyChanged(nameof(TaxSplitNote));
            Lines.Clear();
            ItemLines.Clear();
            SelectedPartyLedger = null;
            ResetInvoiceExtras();
            _shownCategory = null;
            IsLoading = true;
            // If this throws, the finally block still clears IsLoading and _suspendSync.
            await LoadMastersAsync(false);
            IsLoading = false;
            // Nulling first means assigning the chosen type is a change from null, even when it
            // equals the previous selection.
            SelectedVoucherType = null;
            // A preferred id that is not among the loaded types gives null, which falls back to
            // the default pick.
            var preferred = preferredVoucherTypeId.HasValue
                ? VoucherTypes.FirstOrDefault(vt => vt.Id == preferredVoucherTypeId.Value)
                : null;
            SelectedVoucherType = preferred ?? PickDefaultVoucherType(preferredCategory);
            ResetEntryRows();
        }
        finally
        {
            IsLoading = false;
            _suspendSync = false;
        }
        // The tax pick, sync and totals run after _suspendSync is cleared, so they take effect on
        // the final state, the party defaulted above included.
        AutoPickTaxLedger();
        SyncItemLinesToLedgerLines();
        RecalculateTotals();
    }

    /// <summary>
    /// A working date other than today gives midnight of that date. The DateTime has an unspecified
    /// kind, so the local offset is applied.
    /// </summary>
    private DateTimeOffset DefaultNewVoucherDate()
    {
        if (_workingDate is null || _workingDate.IsToday)
            return DateTimeOffset.Now;
        return new DateTimeOffset(_workingDate.Date.ToDateTime(TimeOnly.MinValue));
    }

    /// <summary>
    /// Hyphens and spaces are stripped first, so "Inter-State" and "Inter State" both match; null
    /// counts as empty and gives false.
    /// </summary>
    private static bool IsInterstateName(string? name) =>
        (name ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty)
            .Contains("interstate", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Types in the requested category are preferred, falling back to all types when none match.
    /// Within those, the order is: default and not interstate, then any non-interstate type, then
    /// default, then the first. Example: Sales types "Sales" (not default) and "Sales Interstate"
    /// (default) give "Sales" from the second test. candidates[0] cannot fail, because the list is
    /// never empty here.
    /// </summary>
    private VoucherTypeDto? PickDefaultVoucherType(VoucherCategory? category)
    {
        if (VoucherTypes.Count == 0) return null;
        var candidates = category.HasValue
            ? VoucherTypes.Where(vt => vt.Category == category.Value).ToList()
            : new List<VoucherTypeDto>();
        if (candidates.Count == 0)
            candidates = VoucherTypes.ToList();
        return candidates.FirstOrDefault(vt => vt.IsDefault && !IsInterstateName(vt.Name))
            ?? candidates.FirstOrDefault(vt => !IsInterstateName(vt.Name))
            ?? candidates.FirstOrDefault(vt => vt.IsDefault)
            ?? candidates[0];
    }

    /// <summary>
    /// Single-account mode gets one line on the particulars side, and inventory-only or
    /// item-invoice mode gets one item line. Any other mode gets a debit line and a credit line.
    /// Each added line goes through the collection wiring from the constructor.
    /// </summary>
    private void ResetEntryRows()
    {
        Lines.Clear();
        ItemLines.Clear();
        if (IsSingleAccountMode)
        {
            AddLine(ParticularsSide);
            return;
        }
        if (IsInventoryOnlyMode || IsItemInvoiceMode)
        {
            AppendItemLine();
            return;
        }
        AddLine(BalanceType.Debit);
        AddLine(BalanceType.Credit);
    }

    /// <summary>
    /// The loop walks from the ledger's group up through ParentGroupId, at most 25 levels, so a
    /// cycle cannot loop forever. It stops early at a group id not found in _groups. Example: a
    /// ledger in group A whose parent is "Sundry Debtors" matches "Sundry Debtors" on the second
    /// step. If the chain finds no match, the ledger's own AccountGroupName is compared as a last
    /// check.
    /// </summary>
    private bool InGroup(LedgerDto ledger, params string[] names)
    {
        Guid? id = ledger.AccountGroupId;
        for (var depth = 0; id.HasValue && depth < 25; depth++)
        {
            var group = _groups.FirstOrDefault(x => x.Id == id.Value);
            if (group is null) break;
            if (names.Any(n => string.Equals(group.Name, n, StringComparison.OrdinalIgnoreCase)))
                return true;
            id = group.ParentGroupId;
        }
        return ledger.AccountGroupName != null
            && names.Any(n => string.Equals(ledger.AccountGroupName, n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matching by Id selects the instance already in PartyChoices. A party not in the list is
    /// inserted at the top, so the selection always has a matching entry.
    /// </summary>
    private void SelectParty(LedgerDto? party)
    {
        if (party is null)
        {
            SelectedPartyLedger = null;
            return;
        }
        var match = PartyChoices.FirstOrDefault(p => p.Id == party.Id);
        if (match is null)
        {
            PartyChoices.Insert(0, party);
            match = party;
        }
        SelectedPartyLedger = match;
    }

    /// <summary>
    /// The source is copied before Clear, so a source that reads from target still yields its
    /// items.
    /// </summary>
    private static void Refill(ObservableCollection<LedgerDto> target, IEnumerable<LedgerDto> source)
    {
        var items = source.ToList();
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    /// <summary>
    /// Purchase-side categories draw item ledgers from "Purchase Accounts"; every other category,
    /// and no type at all, uses "Sales Accounts".
    /// </summary>
    private string[] ItemLedgerGroups() =>
        SelectedVoucherType?.Category is VoucherCategory.Purchase or VoucherCategory.DebitNote
            or VoucherCategory.PurchaseOrder or VoucherCategory.ReceiptNote or VoucherCategory.RejectionOut
            ? new[] { "Purchase Accounts" }
            : new[] { "Sales Accounts" };

    /// <summary>
    /// Only Purchase and CreditNote put the party on the credit side; every other category,
    /// DebitNote included, puts it on the debit side.
    /// </summary>
    private BalanceType PartySide =>
        SelectedVoucherType?.Category is VoucherCategory.Purchase or VoucherCategory.CreditNote
            ? BalanceType.Credit
            : BalanceType.Debit;

    private static BalanceType Opposite(BalanceType s) =>
        s == BalanceType.Debit ? BalanceType.Credit : BalanceType.Debit;

    /// <summary>
    /// Both states must be non-blank and differ after trimming, compared without case; a blank
    /// state on either side counts as not interstate.
    /// </summary>
    private bool IsInterstate =>
        !string.IsNullOrWhiteSpace(_companyState)
        && !string.IsNullOrWhiteSpace(SelectedPartyLedger?.State)
        && !string.Equals(_companyState.Trim(), SelectedPartyLedger.State.Trim(), StringComparison.OrdinalIgnoreCase);
}

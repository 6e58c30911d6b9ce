using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Vouchers;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Add/edit a voucher, including item invoices and manufacturing journals.
/// </summary>
public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ElraTro.Desktop.App.Controls.ISpotAlterHost
{
    /// <summary>Populate the invoice header extras from a loaded (or copied) voucher.</summary>
    private void FillInvoiceExtras(VoucherDto v, bool asCopy)
    {
        BuyerPincode = v.BuyerPincode;
        BuyerPhone = v.BuyerPhoneNumber;
        ShipToSameAsBuyer = v.ShipToSameAsBuyer;
        ConsigneeName = v.ConsigneeName;
        ConsigneeAddress = v.ConsigneeAddress;
        ConsigneeState = v.ConsigneeState;
        ConsigneeGstin = v.ConsigneeGstin;
        ConsigneePincode = v.ConsigneePincode;
        ConsigneePhone = v.ConsigneePhoneNumber;
        DispatchFromAddress = v.DispatchFromAddress;
        DispatchFromPincode = v.DispatchFromPincode;
        DispatchFromState = v.DispatchFromState;
        TransportMode = v.TransportMode;
        VehicleType = v.VehicleType;
        VehicleNumber = v.VehicleNumber;
        TransporterId = v.TransporterId;
        TransporterName = v.TransporterName;
        TransportDocNo = v.TransportDocNo;
        // The document date is placed at midnight with the local offset to fit the date picker's
        // type.
        TransportDocDate = v.TransportDocDate is { } d ? new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue)) : null;
        DistanceKm = v.DistanceKm;
        // A copied voucher keeps the transport details but drops the transport document number and
        // date, since those belong to the original shipment.
        if (asCopy) { TransportDocNo = null; TransportDocDate = null; }
        // Party details open when shipping goes elsewhere or a buyer pincode exists; a null
        // ShipToSameAsBuyer does not count as false.
        ShowPartyDetails = v.ShipToSameAsBuyer == false || !string.IsNullOrWhiteSpace(v.BuyerPincode);
        ShowDispatch = !string.IsNullOrWhiteSpace(v.VehicleNumber) || !string.IsNullOrWhiteSpace(v.DispatchFromAddress);
    }

    /// <summary>Rebuild the Charges section from a loaded (or copied) invoice voucher's ledger lines —
    /// any ledger on the opposite-of-party side that isn't an item/tax/party line becomes a charge.</summary>
    private void InferCharges(VoucherDto v)
    {
        // Clearing drops the rows but not their PropertyChanged handlers.
        Charges.Clear();
        // Charges sit on the side opposite the party, so party-side lines are never charges.
        var otherSide = Opposite(PartySide);
        foreach (var line in v.Lines)
        {
            var led = Ledgers.FirstOrDefault(x => x.Id == line.LedgerId);
            if (led == null || line.Side != otherSide) continue;
            if (led.Id == SelectedPartyLedger?.Id || led.Id == _itemLedger?.Id || led.Id == _taxLedger?.Id) continue;
            // Ledgers split out as TDS/TCS are excluded before the group checks so they are not
            // also listed as charges.
            if (_splitTax.Any(t => t.Ledger.Id == led.Id)) continue;  // split-out TDS/TCS shown above Net Payable, not an editable charge row
            // Duties & Taxes ledgers reach the charge list only if they are TDS/TCS, and the name
            // check below then removes names containing TDS or TCS in capitals, so only TDS/TCS
            // ledgers named otherwise remain.
            if (InGroup(led, "Duties & Taxes") && !IsTdsTcs(led)) continue;
            var n = led.Name;
            // Round-off ledgers are matched case-insensitively, TDS and TCS only in capitals.
            if (n.Contains("round", StringComparison.OrdinalIgnoreCase) || n.Contains("TDS", StringComparison.Ordinal) || n.Contains("TCS", StringComparison.Ordinal)) continue;
            // Keep only charge groups (expenses, incomes, duties & taxes).
            if (!InGroup(led, "Direct Expenses", "Indirect Expenses", "Direct Incomes", "Indirect Incomes", "Duties & Taxes")) continue;
            var cm = new ChargeLineModel { LedgerChoices = ChargeLedgerChoices, Amount = line.Amount, Narration = line.Narration };
            cm.SetLedger(led);
            // Any edit to a rebuilt charge row re-syncs the ledger lines, so charges stay
            // reflected in the posting.
            cm.PropertyChanged += (_, _) => SyncItemLinesToLedgerLines();
            Charges.Add(cm);
        }
    }

    private void OnPartyPickedForInvoice(LedgerDto party)
    {
        // Pre-fill the buyer phone + pincode from the selected party ledger (always-fill).
        BuyerPincode = party.PinCode;
        BuyerPhone = party.PhoneNumber;
        // Due = invoice date + the party's credit period (blank when no credit period is set).
        if (party.CreditPeriodDays is { } days && days > 0) DueDate = VoucherDate.AddDays(days);
        // The balance load is not awaited, so picking a party does not wait on the network.
        _ = LoadPartyBalanceAsync(party.Id);
    }

    /// <summary>Per-grid item-search columns (HSN, Part no, MRP, On-hand, GST) come from this device's
    /// settings.</summary>
    public ElraTro.Desktop.App.Infrastructure.ItemSearchView ItemView => ElraTro.Desktop.App.Infrastructure.ItemSearchView.For(_settings);
    /// <summary>
    /// Each template is built once and cached, so later changes to ItemView do not rebuild it; the
    /// rate column reads the purchase/sales choice through a delegate at display time.
    /// </summary>
    public Avalonia.Controls.Templates.IDataTemplate ItemSearchTemplate => _itemSearchTemplate
        ??= ElraTro.Desktop.App.Controls.ItemSearchGrid.RowTemplate(ItemView, () => ItemSearchShowsPurchaseRate);
    public Avalonia.Controls.Templates.IDataTemplate ItemSearchHeaderTemplate => _itemSearchHeader
        ??= ElraTro.Desktop.App.Controls.ItemSearchGrid.HeaderTemplate(ItemView);
    public Avalonia.Controls.Templates.IDataTemplate ItemSuggestionTemplate => _itemSuggestionTemplate
        ??= ElraTro.Desktop.App.Controls.ItemSearchRow.Template(ItemView, () => ItemSearchShowsPurchaseRate);

    /// <summary>Item-picker + Add Stock Item dialog rate column: purchase rate for purchase/debit
    /// note / manufacturing, sales rate otherwise.</summary>
    private bool ItemSearchShowsPurchaseRate =>
        IsPurchaseSide
        || SelectedVoucherType?.Category is VoucherCategory.Purchase or VoucherCategory.DebitNote or VoucherCategory.ManufacturingJournal;

    /// <summary>"Reset" in an item-search grid — restores the item-search columns to the defaults.</summary>
    [RelayCommand]
    public void ResetItemSearchView() => ItemView.Reset();

    /// <summary>Whether the production-loss allowance is applied. Default off (settings store).</summary>
    public bool IsProductionLossEnabled
    {
        // Read from settings once and cached; a missing setting means off.
        get => _lossEnabled ??= _settings.Get<bool?>(LossEnabledKey) ?? false;
        set
        {
            // Comparing against the getter, not the field, makes the first set compare with the
            // stored setting and skips a redundant write and refresh.
            if (IsProductionLossEnabled == value) return;
            _lossEnabled = value;
            _settings.Set(LossEnabledKey, value);
            OnPropertyChanged();
            RefreshMfgTotals();
        }
    }
    /// <summary>Expected wastage percentage (0 - less than 100); default 0 (settings store).</summary>
    public decimal ProductionLossPercent
    {
        // A missing setting means 0%, which adds no loss.
        get => _lossPercent ??= _settings.Get<decimal?>(LossPercentKey) ?? 0;
        set
        {
            if (ProductionLossPercent == value) return;
            _lossPercent = value;
            // An invalid percent is kept in memory (so users can see what they entered) but not persisted.
            if (ProductionLoss.IsValidPercent(value)) _settings.Set(LossPercentKey, value);
            OnPropertyChanged();
            RefreshMfgTotals();
        }
    }
    /// <summary>
    /// Loss lines exist only when the allowance is on and the percent is valid; otherwise an empty
    /// list keeps the loss value at zero. Only outward (component) lines carry a loss.
    /// </summary>
    private IReadOnlyList<LossLine> MfgLossLines => IsProductionLossEnabled && ProductionLoss.IsValidPercent(ProductionLossPercent)
        ? ProductionLoss.Lines(ItemLines.Where(l => !l.IsInward)
            .Select(l => new LossComponent(l.StockItemId, l.Quantity, l.Rate, l.Location)), ProductionLossPercent) : Array.Empty<LossLine>();
    public decimal MfgLossValue => ProductionLoss.Value(MfgLossLines);
    /// <summary>True when there is any loss to show — drives the component-grid summary row.</summary>
    public bool HasMfgLoss => MfgLossValue > 0;
    /// <summary>Component-grid summary row label, with the loss percentage.</summary>
    public string MfgLossCaption => "of which production loss (" + ProductionLoss.PercentText(ProductionLossPercent) + "%)";
    /// <summary>Explains what the allowance does — shown under the toggle.</summary>
    public string MfgLossSummary => !IsProductionLossEnabled ? string.Empty
        : !ProductionLoss.IsValidPercent(ProductionLossPercent) ? "The loss % must be at least 0 and less than 100."
        : MfgLossLines is var lines && lines.Count == 0 ? string.Empty
        : $"{lines.Count} component{(lines.Count == 1 ? "" : "s")} consumed {ProductionLoss.PercentText(ProductionLossPercent)}% more - ₹{MfgLossValue:N2} added to the cost of production.";

    /// <summary>
    /// The loss value is added on top of component amounts, so enabling the allowance raises the
    /// cost of production rather than the quantities on the lines.
    /// </summary>
    public decimal MfgRawMaterialCost => ItemLines.Where(l => !l.IsInward).Sum(l => l.Amount) + MfgLossValue;
    public decimal MfgByProductValue => ItemLines.Where(l => l.IsInward).Sum(l => l.Amount);
    /// <summary>
    /// Clamped at zero so by-products worth more than the consumed materials never give a negative
    /// production cost.
    /// </summary>
    public decimal MfgNetComponentCost => Math.Max(0, MfgRawMaterialCost - MfgByProductValue);
    public decimal MfgExpenseTotal => MfgExpenses.Sum(e => e.Amount);
    public decimal MfgEffectiveCost => MfgNetComponentCost + MfgExpenseTotal;
    /// <summary>
    /// A zero allocation percent means the whole effective cost goes to the primary output, e.g.
    /// effective cost 1,000 at 0% or 100% allocates 1,000, at 60% allocates 600.
    /// </summary>
    public decimal MfgAllocationToPrimary => MfgEffectiveCost * (CostAllocationPercent == 0 ? 100 : CostAllocationPercent) / 100m;
    public decimal MfgRatePerUnit => ManufacturingOutputQuantity > 0 ? MfgAllocationToPrimary / ManufacturingOutputQuantity : 0;
    /// <summary>Generic item grid — hidden for manufacturing (components/outputs grids replace it).</summary>
    public bool ShowGenericItemGrid => IsItemInvoiceMode && !IsManufacturingMode;

    /// <summary>
    /// The cost figures are computed properties with no backing fields, so every one must be raised
    /// here whenever a line, expense, or loss setting changes, or the screen shows stale totals.
    /// </summary>
    public void RefreshMfgTotals()
    {
        OnPropertyChanged(nameof(MfgRawMaterialCost));
        OnPropertyChanged(nameof(MfgByProductValue));
        OnPropertyChanged(nameof(MfgNetComponentCost));
        OnPropertyChanged(nameof(MfgExpenseTotal));
        OnPropertyChanged(nameof(MfgEffectiveCost));
        OnPropertyChanged(nameof(MfgAllocationToPrimary));
        OnPropertyChanged(nameof(MfgRatePerUnit));
        OnPropertyChanged(nameof(MfgLossValue));
        OnPropertyChanged(nameof(HasMfgLoss));
        OnPropertyChanged(nameof(MfgLossCaption));
        OnPropertyChanged(nameof(MfgLossSummary));
    }

    /// <summary>Hook item/expense changes → totals recompute.</summary>
    private void HookManufacturing()
    {
        // Guarded so repeated calls don't attach duplicate handlers, which would refresh totals
        // several times per change.
        if (_mfgHooked) return;
        _mfgHooked = true;
        ItemLines.CollectionChanged += (_, _) => RefreshMfgTotals();
        MfgExpenses.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (MfgExpenseModel row in e.NewItems)
            {
                // Existing choices or providers on a row are kept; only unset ones are filled in.
                row.LedgerChoices ??= MfgExpenseChoices;
                // Late-bind so apportioning always reads the then-current net cost, not a snapshot.
                row.NetCostProvider ??= () => MfgNetComponentCost;
                // Each added row gets its own handler; removed rows are not unhooked here.
                row.PropertyChanged += (_, _) => RefreshMfgTotals();   // % edits re-total
            }
            RefreshMfgTotals();
        };
    }

    /// <summary>Load the BOMs of the picked finished good and default to the one flagged, or the first.</summary>
    private async Task LoadMfgBomsAsync()
    {
        MfgBoms.Clear();
        SelectedMfgBom = null;
        var item = SelectedManufacturedItem;
        var companyId = GetCompanyId();
        if (item == null || companyId == Guid.Empty) return;
        try
        {
            var boms = await _client.Inventory.GetBomsAsync(companyId, item.Id);
            // The await yields, so the user may pick another finished good before the BOMs arrive;
            // comparing by reference drops a stale result instead of filling another item's BOM
            // list.
            if (!ReferenceEquals(item, SelectedManufacturedItem)) return;   // user switched items meanwhile
            foreach (var b in boms) MfgBoms.Add(b);
            SelectedMfgBom = boms.FirstOrDefault(b => b.IsDefault) ?? boms.FirstOrDefault();
        }
        catch (Exception ex) { ErrorMessage = "Could not load the BOM: " + ex.Message; }
    }

    /// <summary>Default unit rate for a stock item: purchase rate first, then opening stock rate
    /// (so a component with no purchase rate yet still values at its opening-stock rate).</summary>
    private static decimal MfgDefaultRate(StockItemDto? item)
    {
        if (item == null) return 0m;
        // A purchase rate of zero or less falls back to the opening-stock rate, which may itself
        // be zero.
        return item.PurchaseRate > 0 ? item.PurchaseRate : item.OpeningStockRate;
    }

    /// <summary>Replace the input lines with the selected BOM's components scaled to the produced
    /// quantity, each with its default rate, the "Raw Materials" location and the item's GST rate.</summary>
    private void ApplyMfgBom()
    {
        var bom = SelectedMfgBom;
        // An empty BOM leaves the current lines untouched instead of clearing the components.
        if (bom == null || bom.Components.Count == 0) return;
        // Walking backwards keeps the indexes valid while removing; only outward (component) lines
        // go, so by-products already entered survive a BOM refill.
        for (var i = ItemLines.Count - 1; i >= 0; i--)
            if (!ItemLines[i].IsInward) ItemLines.RemoveAt(i);   // fresh component fill; byproducts kept
        // Components scale by produced quantity over the BOM's output quantity, e.g. a BOM for 10
        // units needing 4 kg, producing 25 units, gives 25 / 10 = 2.5 and 10 kg; a BOM output of
        // zero or less is treated as 1, and no production quantity leaves the BOM quantities
        // unscaled.
        var multiplier = ManufacturingOutputQuantity > 0
            ? ManufacturingOutputQuantity / (bom.OutputQuantity > 0 ? bom.OutputQuantity : 1m) : 1m;
        foreach (var c in bom.Components)
        {
            var item = StockItems.FirstOrDefault(s => s.Id == c.ComponentStockItemId);
            var line = new VoucherItemLineModel
            {
                StockItemId = c.ComponentStockItemId,
                StockItemName = c.ComponentStockItemName,
                Quantity = c.Quantity * multiplier,
                IsInward = false,
                Location = "Raw Materials",                  // default source warehouse
                GstRatePercent = item?.GstRatePercent ?? 0m,
                Rate = MfgDefaultRate(item),
            };
            TrackItemLine(line);
            ItemLines.Add(line);
        }
        RefreshMfgTotals();
        StatusMessage = $"Components filled from BOM '{bom.Name}' for {ManufacturingOutputQuantity:0.##} units.";
    }

    [RelayCommand]
    public async Task AutoFeedBomAsync()
    {
        if (SelectedManufacturedItem is null) { StatusMessage = "Select the finished good first."; return; }
        await LoadMfgBomsAsync();
        // LoadMfgBomsAsync already reports load errors in ErrorMessage; this message covers both
        // no BOMs and a failed load.
        if (SelectedMfgBom is null) StatusMessage = $"No BOM found for '{SelectedManufacturedItem.Name}'.";
    }

    [RelayCommand]
    public void AddComponentLine()
    {
        var line = BlankOrNewItemLine();
        line.IsInward = false;                 // raw material / component (consumption)
        line.Location = "Raw Materials";       // sensible default posting location, editable
    }

    /// <summary>An output that comes OUT of the same process — scrap, byproduct or co-product (inward on the FG side).</summary>
    [RelayCommand]
    public void AddCoProductLine()
    {
        var line = BlankOrNewItemLine();
        line.IsInward = true;                  // co-product / by-product (received back into stock)
        line.Location = "Scrap Yard";
    }

    [RelayCommand]
    public void AddMfgExpense() => MfgExpenses.Add(new MfgExpenseModel());

    [RelayCommand]
    public void RemoveMfgExpense(MfgExpenseModel? row)
    {
        if (row == null) return;
        MfgExpenses.Remove(row);
        // At least one expense row always remains so the grid stays editable.
        if (MfgExpenses.Count == 0) MfgExpenses.Add(new MfgExpenseModel());   // keep one editable row
    }

    private string? ValidateManufacturing()
    {
        if (SelectedManufacturedItem is null) return "Please select a finished good stock item to manufacture.";
        // Checked because the rate per unit divides by the output quantity and shows 0 otherwise.
        if (ManufacturingOutputQuantity <= 0) return "Production quantity must be greater than zero.";
        if (IsProductionLossEnabled && !ProductionLoss.IsValidPercent(ProductionLossPercent))
            return "Production loss must be at least 0% and less than 100%.";
        return null;
    }
}

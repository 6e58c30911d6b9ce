/*
 * Builds and restores manufacturing vouchers, works out party rate hints for item lines, and
 * applies masters altered in place from the bill. BuildManufacturingPayload turns the
 * manufacturing fields, the item grid, the loss lines and the overheads into item lines and ledger
 * lines. RestoreManufacturingFromVoucher does the reverse when a voucher is loaded: it reads
 * locations back out of narrations and moves the primary output, loss and overhead lines out of
 * the grid into their own fields. SpotAlter opens the quick master form, and ApplyAlteredLedger or
 * ApplyAlteredItem then swap the returned copy into every collection, line and selection that
 * holds it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core.Pos;
using ElraTro.Desktop.Core.Vouchers;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Inventory.RateHistory;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    /// <summary>
    /// Precondition: SelectedManufacturedItem must be set, since its Id and Name are read without a
    /// null check. Returns the ledger lines and the item lines as a pair. As a side effect, a blank
    /// Narration is filled in with a default.
    /// </summary>
    private (List<VoucherLineInput> Lines, List<VoucherItemLineInput> Items) BuildManufacturingPayload()
    {
        var primaryItem = SelectedManufacturedItem!;
        if (string.IsNullOrWhiteSpace(Narration)) Narration = $"Manufacturing of {primaryItem.Name}";

        // The primary output always comes first. Its rate is rounded to 4 places and its amount to
        // 2 places, with midpoints rounded away from zero; for example, 12.34565 becomes 12.3457
        // and 100.005 becomes 100.01.
        var voucherItems = new List<VoucherItemLineInput>
        {
            new(
                StockItemId: primaryItem.Id,
                Quantity: ManufacturingOutputQuantity,
                Rate: decimal.Round(MfgRatePerUnit, 4, MidpointRounding.AwayFromZero),
                Amount: decimal.Round(MfgAllocationToPrimary, 2, MidpointRounding.AwayFromZero),
                Narration: $"Manufactured Primary Item [Location: {MfgLocation}]",
                IsInward: true)
        };

        // Inward grid rows become by-products. Rows with no item or with a quantity of zero or
        // less are skipped. A non-positive amount falls back to Quantity × Rate, so 5 × 20 gives
        // 100, and the result is not rounded.
        foreach (var line in ItemLines.Where(l =>
                     l.IsInward && l.StockItemId != Guid.Empty && l.Quantity > 0))
        {
                voucherItems.Add(new VoucherItemLineInput(
                    StockItemId: line.StockItemId,
                    Quantity: line.Quantity,
                    Rate: line.Rate,
                    Amount: line.Amount > 0 ? line.Amount : line.Quantity * line.Rate,
                    Narration: $"By-Product / Scrap [Location: {line.Location ?? "Finished Goods"}]",
                    IsInward: true));
        }

        // Outward grid rows follow the same filter and amount fallback, booked as consumption. A
        // missing location is written as "Raw Materials".
        foreach (var line in ItemLines.Where(l =>
                     !l.IsInward && l.StockItemId != Guid.Empty && l.Quantity > 0))
        {
                voucherItems.Add(new VoucherItemLineInput(
                    StockItemId: line.StockItemId,
                    Quantity: line.Quantity,
                    Rate: line.Rate,
                    Amount: line.Amount > 0 ? line.Amount : line.Quantity * line.Rate,
                    Narration: $"Raw Material Consumption [Location: {line.Location ?? "Raw Materials"}]",
                    IsInward: false));
        }

        // Loss lines are appended as outward items exactly as they stand, with no filtering or
        // rounding.
        foreach (var loss in MfgLossLines)
            voucherItems.Add(new VoucherItemLineInput(loss.StockItemId, loss.Quantity, loss.Rate,
                loss.Amount, loss.Narration, false));

        // The first ledger whose name contains "stock" or "purchase", ignoring case, carries the
        // production cost. Otherwise the first ledger of any kind is used. With no ledgers at all,
        // only item lines are returned.
        var backingAsset = Ledgers.FirstOrDefault(l =>
                               l.Name.Contains("stock", StringComparison.OrdinalIgnoreCase) ||
                               l.Name.Contains("purchase", StringComparison.OrdinalIgnoreCase)) ??
                           Ledgers.FirstOrDefault();

        var lines = new List<VoucherLineInput>();
        if (backingAsset is not null)
        {
            var mfgEffectiveCost = decimal.Round(MfgEffectiveCost, 2, MidpointRounding.AwayFromZero);
            lines.Add(new VoucherLineInput(
                LedgerId: backingAsset.Id,
                Side: BalanceType.Debit,
                Amount: mfgEffectiveCost,
                Narration: $"Production of {primaryItem.Name}",
                BillAllocations: null));

            // Each overhead with a chosen ledger and a positive amount is credited on its own
            // line, rounded to 2 places.
            foreach (var expense in MfgExpenses.Where(x => x.LedgerId != Guid.Empty && x.Amount > 0))
            {
                    lines.Add(new VoucherLineInput(
                        LedgerId: expense.LedgerId,
                        Side: BalanceType.Credit,
                        Amount: decimal.Round(expense.Amount, 2, MidpointRounding.AwayFromZero),
                        Narration: "Manufacturing overhead",
                        BillAllocations: null));
            }

            var totalDebit = lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
            var totalCredit = lines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);
            // Any gap over 0.01 is closed on the same backing ledger. For example, a 1000 debit
            // against 150 of overheads adds an 850 credit. A 1000 debit against 1200 of credits
            // adds a 200 debit instead. Gaps of 0.01 or less are left as they are.
            if (Math.Abs(totalDebit - totalCredit) > 0.01m)
            {
                lines.Add(new VoucherLineInput(
                    LedgerId: backingAsset.Id,
                    Side: totalCredit < totalDebit ? BalanceType.Credit : BalanceType.Debit,
                    Amount: Math.Abs(totalDebit - totalCredit),
                    Narration: "Cost of raw materials consumed",
                    BillAllocations: null));
            }
        }

        return (lines, voucherItems);
    }

    /// <summary>
    /// Does nothing outside manufacturing mode. _mfgSuspend is held while the grid and fields are
    /// rewritten, and the finally block clears it even if a step throws. Totals are refreshed once
    /// after that.
    /// </summary>
    private void RestoreManufacturingFromVoucher(VoucherDto v)
    {
        if (!IsManufacturingMode) return;
        HookManufacturing();
        _mfgSuspend = true;
        try
        {
            // Locations travel in the line narration ("[Location: X]") — pull them back out.
            foreach (var l in ItemLines)
            {
                // The lazy capture stops at the first ']', so "By-Product [Location: Store A]"
                // gives "Store A". A null narration is matched as empty and leaves Location
                // unchanged. This runs before the primary output is read below, so that its
                // Location is already set.
                var m = Regex.Match(l.Narration ?? "", @"\[Location:\s*(.+?)\]");
                if (m.Success) l.Location = m.Groups[1].Value;
            }

            // Production loss lines come back as the loss setting and leave the item grid.
            var lossLines = ItemLines.Where(MfgLineRestore.IsProductionLoss).ToList();
            // Only the first loss line's narration sets the percentage. The fields are written
            // directly, so change notifications are raised by hand.
            if (lossLines.Count > 0)
            {
                _lossEnabled = true;
                _lossPercent = ProductionLoss.ParsePercent(lossLines[0].Narration);
                foreach (var l in lossLines) ItemLines.Remove(l);
                OnPropertyChanged(nameof(IsProductionLossEnabled));
                OnPropertyChanged(nameof(ProductionLossPercent));
            }

            // The primary output line is taken out of the grid, leaving only by-products and raw
            // materials. If its item is not in StockItems, SelectedManufacturedItem becomes null.
            var primary = ItemLines.FirstOrDefault(MfgLineRestore.IsPrimaryOutput);
            if (primary is not null)
            {
                SelectedManufacturedItem = StockItems.FirstOrDefault(s => s.Id == primary.StockItemId);
                ManufacturingOutputQuantity = primary.Quantity;
                MfgLocation = primary.Location ?? "Finished Goods";
                ItemLines.Remove(primary);
            }

            // Overheads are rebuilt from the voucher's own ledger lines, not from Lines. A ledger
            // id that is missing from Ledgers gives a row with no ledger. At least one blank
            // overhead row is always left. Lines is cleared because BuildManufacturingPayload
            // builds the ledger side from these fields.
            MfgExpenses.Clear();
            foreach (var l in v.Lines.Where(MfgLineRestore.IsOverhead))
            {
                var e = new MfgExpenseModel { Amount = l.Amount };
                e.SetLedger(Ledgers.FirstOrDefault(x => x.Id == l.LedgerId));
                MfgExpenses.Add(e);
            }
            if (MfgExpenses.Count == 0) MfgExpenses.Add(new MfgExpenseModel());
            Lines.Clear();
        }
        finally { _mfgSuspend = false; }
        RefreshMfgTotals();
    }
    /// <summary>
    /// True for any ledger whose name contains "damage". Also true for a ledger in Indirect
    /// Expenses, unless InGroup also places it in any of the listed tax, cash, bank or party
    /// groups.
    /// </summary>
    private static bool IsMfgCostLedger(VoucherEntryViewModel vm, LedgerDto l) =>
        l.Name.Contains("damage", StringComparison.OrdinalIgnoreCase) ||
        (vm.InGroup(l, "Indirect Expenses") && !vm.InGroup(l, "Duties & Taxes", "Cash-in-Hand",
            "Bank Accounts", "Sundry Debtors", "Sundry Creditors"));

    /// <summary>Customer slab selling rates — sale bills, credit notes and POS only.</summary>
    private bool UsesCustomerSlab => !IsManufacturingMode && SelectedVoucherType?.Category is
        VoucherCategory.Sales or VoucherCategory.PosInvoice or VoucherCategory.CreditNote;

    /// <summary>Party last rates — sales, purchase and POS bills.</summary>
    private bool UsesPartyRates => !IsManufacturingMode && SelectedVoucherType?.Category is
        VoucherCategory.Sales
        or VoucherCategory.Purchase or VoucherCategory.PosInvoice;

    /// <summary>
    /// Returns null whenever slab rates do not apply, including in manufacturing mode.
    /// </summary>
    private decimal? PartySlabRate(Guid itemId) =>
        UsesCustomerSlab ? _partySlab.RateFor(itemId) : null;

    /// <summary>
    /// Returns null when party rates do not apply or no last rate is cached for the item.
    /// </summary>
    private PartyLastRateDto? PartyLastRate(Guid itemId) =>
        UsesPartyRates && _partyRates.TryGetValue(itemId, out var r) ? r : null;

    /// <summary>The party's last-rate hint for an item, plus the price-jump warning when the
    /// entered rate sits more than the company threshold away from it, or a slab price alert
    /// when the typed rate is off the supplier's negotiated rate for this customer.</summary>
    private (string? Hint, string? Warning) PartyRateHints(VoucherItemLineModel line)
    {
        // Without a last rate, both values are null, so the slab check below is never reached
        // either.
        var last = PartyLastRate(line.StockItemId);
        if (last is null) return (null, null);
        var hint = $"Last ₹{last.Rate:0.##} · {last.Date:dd-MMM-yyyy}";

        // The price-jump text is built only for purchases with the alert turned on. The percentage
        // is taken against the last rate: a last rate of 100 and a typed rate of 112 reads "Price
        // up 12%".
        var warning = SelectedVoucherType?.Category == VoucherCategory.Purchase
                && _purchaseRateAlert.Enabled && ItemRateResolver.RateChanged(
                    line.Rate, last.Rate, _purchaseRateAlert.Percent)
            ? $"Price {(line.Rate > last.Rate ? "up" : "down")} " +
              $"{Math.Abs(line.Rate - last.Rate) / last.Rate * 100:0.##}% from the last " +
              $"purchase from this supplier (₹{last.Rate:0.##} on " +
              $"{last.Date:dd-MMM-yyyy}, {last.VoucherNumber})"
            : null;
        // The slab mismatch is checked only when there is no price-jump warning, and only against
        // a positive slab rate. Any nonzero gap warns; for example, a slab rate of 50 and a typed
        // rate of 48 gives 4%.
        if (warning is null)
        {
            var slabRate = PartySlabRate(line.StockItemId);
            var slab = slabRate is > 0 ? Math.Abs(line.Rate - slabRate.Value) / slabRate.Value * 100 : (decimal?)null;
            if (slab is > 0)
                warning = $"Mismatch of {slab:0.##}% with the supplier's slab rate " +
                          $"(₹{slabRate:0.##}) for this customer";
        }
        return (hint, warning);
    }

    /// <summary>
    /// Carries the voucher id and the voucher number.
    /// </summary>
    public event Action<Guid, string>? RequestItemProfitability;

    [RelayCommand]
    public void ShowItemProfitability()
    {
        // Raised only while a tender bill is being edited and its id is known.
        if (IsTenderBillInEdit && EditingVoucherId is { } id)
            RequestItemProfitability?.Invoke(id, VoucherNumber);
    }

    /// <summary>
    /// Exposes the command that RelayCommand generates for SpotAlter through the interface.
    /// </summary>
    ICommand ISpotAlterHost.SpotAlterCommand => SpotAlterCommand;

    public bool CanAlter(object? item) => item is LedgerDto or StockItemDto;

    [RelayCommand]
    public async Task SpotAlter(object? request)
    {
        // SpotBusy stops a second form from opening while one is still awaited.
        if (SpotBusy)
            return;
        // A SearchAlterRequest is unwrapped to its item; any other request is used as it is.
        var item = request is SearchAlterRequest alt ? alt.Item : request;
        SpotBusy = true;
        try
        {
            switch (item)
            {
                case LedgerDto ledger:
                {
                    // A null result means the form was closed without saving, so nothing is
                    // applied.
                    var updated = await QuickMasterWindow.AlterLedgerAsync(ledger.Id, ledger.Name);
                    if (updated is not null) ApplyAlteredLedger(updated);
                    break;
                }
                case StockItemDto stock:
                {
                    var updated = await QuickMasterWindow.AlterItemAsync(stock.Id, stock.Name);
                    if (updated is not null) ApplyAlteredItem(stock, updated);
                    break;
                }
                case null:
                    StatusMessage = "Choose the ledger or item first, then press Ctrl+Enter to alter it.";
                    break;
                default:
                    StatusMessage = "Only ledgers and stock items can be altered from the bill.";
                    break;
            }
        }
        catch (Exception ex) { StatusMessage = $"Could not open the master form: {ErpApi.Friendly(ex)}"; }
        finally { SpotBusy = false; }
    }

    /// <summary>Swaps a ledger into a list by id, keeping its position.</summary>
    internal static bool ReplaceById(System.Collections.Generic.IList<LedgerDto>? list, LedgerDto updated)
    {
        // Replaces the first entry with a matching id at the same index. Returns false for a null
        // list or when no id matches.
        if (list is null) return false;
        for (var i = 0; i < list.Count; i++)
            if (list[i].Id == updated.Id) { list[i] = updated; return true; }
        return false;
    }

    internal static bool ReplaceById(System.Collections.Generic.IList<StockItemDto>? list, StockItemDto updated)
    {
        if (list is null) return false;
        for (var i = 0; i < list.Count; i++)
            if (list[i].Id == updated.Id) { list[i] = updated; return true; }
        return false;
    }

    /// <summary>
    /// Applies an altered ledger in place — in every collection, line, charge, overhead and
    /// selection that holds it.
    /// </summary>
    private void ApplyAlteredLedger(LedgerDto updated)
    {
        // Every shared choice list is updated first, so later pickers show the new name.
        foreach (var list in new[] { Ledgers, PartyChoices, CashBankLedgers, ItemLedgerChoices,
                     TaxLedgerChoices, ChargeLedgerChoices, MfgExpenseChoices })
            ReplaceById(list, updated);
        foreach (var l in Lines)
        {
            // A choice list that is not an IList<LedgerDto> becomes null through 'as', and
            // ReplaceById then skips it.
            ReplaceById(l.LedgerChoices as IList<LedgerDto>, updated);
            if (l.LedgerId == updated.Id) l.Ledger = updated;
        }
        foreach (var c in Charges)
        {
            ReplaceById(c.LedgerChoices as IList<LedgerDto>, updated);
            if (c.Ledger?.Id == updated.Id) c.SetLedger(updated);
        }
        foreach (var m in MfgExpenses)
        {
            // Rows that share MfgExpenseChoices were already updated in the loop above.
            if (m.LedgerChoices != MfgExpenseChoices) ReplaceById(m.LedgerChoices as IList<LedgerDto>, updated);
            if (m.Ledger?.Id == updated.Id) m.SetLedger(updated);
        }
        if (_accountLedger?.Id == updated.Id) AccountLedger = updated;
        if (_itemLedger?.Id == updated.Id) ItemLedger = updated;
        // The tax ledger is set through its field, with the change notification raised by hand.
        if (_taxLedger?.Id == updated.Id) { _taxLedger = updated; OnPropertyChanged(nameof(TaxLedger)); }
        if (TenderCardLedger?.Id == updated.Id) TenderCardLedger = updated;
        if (TenderUpiLedger?.Id == updated.Id) TenderUpiLedger = updated;
        if (TenderChequeLedger?.Id == updated.Id) TenderChequeLedger = updated;
        if (TenderCouponLedger?.Id == updated.Id) TenderCouponLedger = updated;
        // The selected party is picked again in full; otherwise the lines are re-synced.
        if (SelectedPartyLedger?.Id == updated.Id) SelectParty(updated);
        else SyncItemLinesToLedgerLines();
        StatusMessage = $"Ledger \"{updated.Name}\" altered - carry on with the bill.";
        RefreshSetupWarning();
    }

    /// <summary>
    /// Applies an altered stock item in place: same row in the catalogue, the quick lists,
    /// the bill lines and the manufacturing output. Lines pick up the new GST rate, and the
    /// new starting rate unless their rate was already changed from the old one.
    /// </summary>
    private void ApplyAlteredItem(StockItemDto before, StockItemDto updated)
    {
        // Only the first matching row in each list is swapped; the item lines are handled below.
        ReplaceById(StockItems, updated);
        ReplaceById(QuickItems, updated);
        ReplaceById(QuickSuggestions, updated);
        // A line takes the new starting rate only if it still holds the old one. With an old rate
        // of 100 and a new rate of 110, a line at 100 moves to 110, while a line typed at 95 keeps
        // 95.
        var oldRate = StartingRate(before);
        var newRate = StartingRate(updated);
        foreach (var l in ItemLines.Where(l => l.StockItemId == updated.Id))
        {
            l.StockItem = updated;
            // A missing GST rate counts as 0 on both sides, so changing from null to 0 leaves the
            // line alone.
            if ((before.GstRatePercent ?? 0) != (updated.GstRatePercent ?? 0))
                l.GstRatePercent = updated.GstRatePercent ?? 0;
            if (l.Rate == oldRate && newRate != oldRate) l.Rate = newRate;
            RefreshLineHints(l);
        }
        // The field is replaced, with a manual notification, instead of going through the
        // SelectedManufacturedItem setter.
        if (_selectedManufacturedItem?.Id == updated.Id)
        {
            _selectedManufacturedItem = updated;
            OnPropertyChanged(nameof(SelectedManufacturedItem));
        }
        RefreshQuickItems();
        SyncItemLinesToLedgerLines();
        StatusMessage = $"Item \"{updated.Name}\" altered - carry on with the bill.";
        RefreshSetupWarning();
    }

    /// <summary>Purchase, debit note, order and quotation types.</summary>
    private bool IsPurchaseSide => SelectedVoucherType?.Category is
        VoucherCategory.Purchase or VoucherCategory.DebitNote or VoucherCategory.PurchaseOrder
        or VoucherCategory.SalesOrder or VoucherCategory.Quotation;

    /// <summary>
    /// Skips a ledger whose id is already present. When first is true the ledger is inserted at the
    /// top; otherwise it is appended.
    /// </summary>
    private static void AddOnce(ObservableCollection<LedgerDto> list, LedgerDto ledger, bool first = false)
    {
        if (list.Any(l => l.Id == ledger.Id)) return;
        if (first) list.Insert(0, ledger);
        else list.Add(ledger);
    }
}

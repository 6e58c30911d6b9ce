/*
 * Loads a saved voucher into the entry screen, either for editing or as a fresh copy.
 * FillFromVoucher resets the split-tax and carry state, fills the header and buyer fields, and
 * picks a party, falling back to FindPartyFromLines. It then restores the bill reference and due
 * date and rebuilds the ledger grid along one of three paths chosen by mode and copy flag. Item
 * lines are rebuilt next, and visibility and totals are recomputed last. TaxSplitNote reads
 * _splitTax, which the fill clears at its start.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Client;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Create/edit a voucher: header fields, an editable ledger grid, and
/// optional item lines.
/// </summary>
public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    /// <summary>
    /// Fill the screen from an existing voucher — edit or copy (<paramref name="asCopy"/>
    /// loads it as a fresh entry: default new-voucher date, no voucher number).
    /// </summary>
    private void FillFromVoucher(VoucherDto v, bool asCopy = false)
    {
        // Cleared before anything else so entries from a previously loaded voucher aren't carried
        // into this one or shown by TaxSplitNote.
        _splitTax.Clear();
        _carryLines.Clear();
        if (asCopy)
        {
            VoucherDate = DefaultNewVoucherDate();   // a copy is new
            ReferenceNumber = null;
            ApplicableDate = null;
            VoucherNumber = null;
        }
        else
        {
            // The DTO's date-only value becomes a DateTimeOffset at midnight (TimeOnly.MinValue),
            // with the offset of the local zone.
            VoucherDate = new DateTimeOffset(v.VoucherDate.ToDateTime(TimeOnly.MinValue));
            VoucherNumber = v.VoucherNumber;
            ApplicableDate = v.ApplicableDate is { } d ? new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue)) : null;
            ReferenceNumber = v.ReferenceNumber;
        }
        Narration = v.Narration;
        SelectedVoucherType = VoucherTypes.FirstOrDefault(vt => vt.Id == v.VoucherTypeId);
        BuyerName = v.BuyerName;
        BuyerAddress = v.BuyerAddress;
        BuyerGstin = v.BuyerGstin;
        BuyerState = v.BuyerState;
        // The party is looked up by the voucher's PartyLedgerId first; only when that finds no
        // ledger are the lines searched by FindPartyFromLines.
        SelectParty(Ledgers.FirstOrDefault(l => l.Id == v.PartyLedgerId)
            ?? FindPartyFromLines(v));                          // works for vyapari bills too
        // Buyer fields are assigned again after SelectParty, so the voucher's saved values win and
        // only the nulls are filled from the selected party ledger.
        BuyerName = v.BuyerName ?? SelectedPartyLedger?.Name;
        BuyerAddress = v.BuyerAddress ?? SelectedPartyLedger?.Address;
        BuyerGstin = v.BuyerGstin ?? SelectedPartyLedger?.Gstin;
        BuyerState = v.BuyerState ?? SelectedPartyLedger?.State;
        Lines.Clear();
        ItemLines.Clear();
        FillInvoiceExtras(v, asCopy);
        BillReference = null;
        DueDate = null;
        // When editing, the bill reference and due date come from the first NewReference
        // allocation found across all lines. A copy instead derives the due date from the party's
        // credit period: 30 days puts it 30 days after the new voucher date, and zero or null
        // leaves it empty.
        if (!asCopy)
        {
            var ba = v.Lines.SelectMany(l => l.BillAllocations ?? Array.Empty<BillAllocationDto>())
                .FirstOrDefault(b => b.RefType == BillRefType.NewReference);
            if (ba != null)
            {
                BillReference = ba.BillReference;
                DueDate = ba.DueDate is { } bd ? new DateTimeOffset(bd.ToDateTime(TimeOnly.MinValue)) : null;
            }
        }
        else if (SelectedPartyLedger?.CreditPeriodDays is { } cp && cp > 0)
        {
            DueDate = VoucherDate.AddDays(cp);     // a fresh bill gets the ledger's credit-period due date
        }

        // Single-account copy: the account ledger is the first line on _accountSide whose ledger
        // is in Cash-in-Hand or Bank Accounts; if none matches, _accountLedger keeps its current
        // value.
        if (asCopy && IsSingleAccountMode)
        {
            var accountLine = v.Lines.FirstOrDefault(l => l.Side == _accountSide &&
                Ledgers.FirstOrDefault(x => x.Id == l.LedgerId) is { } led && InGroup(led, "Cash-in-Hand", "Bank Accounts"));
            if (accountLine != null)
                _accountLedger = Ledgers.FirstOrDefault(x => x.Id == accountLine.LedgerId);
            // _accountLedger is set through the field, not the property, so the change is
            // announced by hand.
            OnPropertyChanged(nameof(AccountLedger));
            // Only lines on ParticularsSide become grid rows; the account line and any line on the
            // other side are dropped.
            foreach (var ll in v.Lines.Where(l => l != accountLine && l.Side == ParticularsSide))
            {
                var m = new VoucherLineModel
                {
                    LedgerId = ll.LedgerId, LedgerName = ll.LedgerName, Side = ParticularsSide,
                    Amount = ll.Amount, Narration = ll.Narration, CostCentreId = ll.CostCentreId,
                    LedgerChoices = ParticularChoices(),
                };
                var allocs = ll.BillAllocations ?? Array.Empty<BillAllocationDto>();
                var es = allocs.Where(b => b.RefType == BillRefType.AgainstReference).ToList();
                // The reference shown on the row is the first AgainstReference allocation, else
                // the first that is not a NewReference (an Advance or On Account entry).
                var adv = es.FirstOrDefault() ?? allocs.FirstOrDefault(b => b.RefType != BillRefType.NewReference);
                if (adv != null)
                {
                    if (es.Count > 0 && !asCopy)
                        m.RestoreSavedShares(
                            es.Select(b => new ElraTro.Desktop.Core.Payments.BillShare(b.BillReference, b.Amount)),
                            allocs.FirstOrDefault(b => b.RefType == BillRefType.Advance)?.BillReference);
                    // Any reference type other than AgainstReference or Advance is labelled "On
                    // Account".
                    m.BillRefKind = adv.RefType == BillRefType.AgainstReference ? "Against Ref"
                        : adv.RefType == BillRefType.Advance ? "Advance" : "On Account";
                    m.BillReference = adv.BillReference;
                }
                Lines.Add(m);
            }
            // Keeps at least one editable row when the voucher had no particulars lines.
            if (Lines.Count == 0)
                AddLine(ParticularsSide);
        }
        else if (asCopy && IsItemInvoiceMode && !IsInventoryOnlyMode)
        {
            if (SelectedPartyLedger == null)
            {
                var party = v.Lines.FirstOrDefault(l => l.Side == PartySide);
                SelectParty(party == null ? null : Ledgers.FirstOrDefault(x => x.Id == party.LedgerId));
            }
            InferInvoiceLedgers(v);
        }
        else
        {
            // Default path: every line is copied as is, with its bill allocations; a copy drops
            // only NewReference allocations.
            foreach (var l in v.Lines)
            {
                var m = new VoucherLineModel
                {
                    LedgerId = l.LedgerId, LedgerName = l.LedgerName, Side = l.Side,
                    Amount = l.Amount, Narration = l.Narration, CostCentreId = l.CostCentreId,
                };
                if (l.BillAllocations is not null)
                    foreach (var ba in l.BillAllocations)
                        if (!asCopy || ba.RefType != BillRefType.NewReference)   // a copy doesn't carry the bill
                            m.BillAllocations.Add(new BillAllocationModel
                            {
                                RefType = ba.RefType, BillReference = ba.BillReference,
                                Amount = ba.Amount, DueDate = ba.DueDate,
                            });
                Lines.Add(m);
            }
            if (!asCopy)
                InferInvoiceLedgers(v);
        }

        foreach (var il in v.ItemLines)
        {
            var m = new VoucherItemLineModel
            {
                StockItemId = il.StockItemId, StockItemName = il.StockItemName,
                Quantity = il.Quantity, Rate = il.Rate, Narration = il.Narration, IsInward = il.IsInward,
            };
            // The GST rate comes first from the stock item master, then from the rate saved on the
            // line, then from BillGstRate.
            m.GstRatePercent = StockItems.FirstOrDefault(s => s.Id == il.StockItemId)?.GstRatePercent
                               ?? il.GstRatePercent ?? BillGstRate(v);
            // A discount is derived when the saved amount is below quantity × rate. For example,
            // 10 × 50 = 500 against an amount of 450 gives a discount of 50.00. The saved amount
            // is then set as the line's final amount.
            var full = il.Quantity * il.Rate;
            if (full > 0 && il.Amount < full)
                m.DiscountValue = Math.Round(full - il.Amount, 2, MidpointRounding.AwayFromZero);
            m.Amount = il.Amount;
            TrackItemLine(m);
            ItemLines.Add(m);
        }

        // Runs after both grids are rebuilt, so visibility and the totals see the complete set of
        // lines.
        RestoreManufacturingFromVoucher(v);
        UpdateLedgerGridVisibility();
        ComputeInvoiceTotals();
        RecalculateTotals();
    }

    /// <summary>
    /// "GST is split across: …" when a bill's GST was booked to 2+ tax
    /// ledgers (e.g. Output CGST + Output SGST), else null — calm transparency
    /// for the auto-split, which otherwise reads as a third, unexpected line.
    /// </summary>
    public string? TaxSplitNote => _splitTax.Count > 1
        ? "GST is split across: " + string.Join(" + ", _splitTax.Select(t => t.Item1.Name))
        : null;

    // TDS/TCS lines belong to the Compliance module (allocations → Form 26Q /
    // TCS advance tax), never to a Sales/Purchase/DN/CN bill.
    private static bool IsTdsTcs(LedgerDto led) =>
        led.Name.Contains("TDS", StringComparison.OrdinalIgnoreCase) ||
        led.Name.Contains("TCS", StringComparison.OrdinalIgnoreCase);

    /// <summary>Best-effort: the party — else the biggest cash/bank/debtor line (vyapari bills aren't tagged with a party on the server).</summary>
    private LedgerDto? FindPartyFromLines(VoucherDto v)
    {
        // Single-account mode has no party to infer, so no ledger is returned.
        if (IsSingleAccountMode)
            return null;
        var partySide = PartySide;
        // Lines whose ledger is absent from Ledgers are dropped, so the led! uses below never see
        // null.
        var lines = v.Lines.Where(l => l.Side == partySide)
            .Select(l => (l, led: Ledgers.FirstOrDefault(x => x.Id == l.LedgerId)))
            .Where(x => x.led != null)
            .ToList();
        // Three tiers, each taking the largest amount: Sundry Debtors/Creditors, then
        // Cash-in-Hand/Bank Accounts, then any ledger outside Duties & Taxes whose name lacks
        // "round". Null results when all three tiers are empty.
        return lines.Where(x => InGroup(x.led!, "Sundry Debtors", "Sundry Creditors"))
                   .OrderByDescending(x => x.l.Amount).Select(x => x.led).FirstOrDefault()
            ?? lines.Where(x => InGroup(x.led!, "Cash-in-Hand", "Bank Accounts"))
                   .OrderByDescending(x => x.l.Amount).Select(x => x.led).FirstOrDefault()
            ?? lines.Where(x => !InGroup(x.led!, "Duties & Taxes") && !x.led!.Name.Contains("round", StringComparison.OrdinalIgnoreCase))
                   .OrderByDescending(x => x.l.Amount).Select(x => x.led).FirstOrDefault();
    }
}

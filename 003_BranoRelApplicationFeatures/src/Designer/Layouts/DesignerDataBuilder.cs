/*
 * Builds the flat, string-keyed data that a designer print format binds to, from a voucher, from
 * label requests or from built-in sample data. ForVoucher fills document fields in a set order:
 * company, header, party and ship-to, posted tax by ledger head, then item, ledger and HSN rows,
 * totals, and finally the rate-wise tax, tender, bill-reference and payment-link data. Its helpers
 * append to the same DesignerDocumentData, so later steps read what earlier ones wrote;
 * AddTaxRates reads Total.CGST, Total.SGST and Total.IGST back from the fields, so it must run
 * after the totals are set. ForLabels makes one document per label copy. Catalog runs the sample
 * builders and describes each field key with its label, group, scope, type, sample text and
 * default format for the designer.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BranoRel.Application.Common;
using BranoRel.Application.Features.Designer.Expressions;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Vouchers.Queries;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>Flattens domain values into the label space of <see cref="DesignerDocumentData"/>
/// so the format runs on a saved voucher, a proforma or a label preview alike.</summary>
public static class DesignerDataBuilder
{
    /// <summary>
    /// Item rows must be built before the HSN summary and the totals, because both sum the row
    /// dictionaries rather than the DTO lines. An explicit cashier argument overrides the cashier
    /// stored on the voucher.
    /// </summary>
    public static DesignerDocumentData ForVoucher(
        VoucherDto v, DesignerTypeInfo? type, DesignerCompanyInfo company,
        IReadOnlyDictionary<Guid, DesignerItemInfo> items,
        DesignerPartyInfo? partyInfo, string? cashier = null)
    {
        // A null partyInfo becomes an all-null record, so each later read of party details yields
        // null and no branch needs its own null check.
        var party = partyInfo ?? new DesignerPartyInfo(null, null, null, null, null, null, null, null, null, null, null, null, null, null);
        // The master's details; the voucher's own buyer details win where they are filled in.
        var pAddress = party.Address;
        var pState = party.State;
        var pPin = party.PinCode;
        var pPhone = party.Phone;
        var pGstin = party.Gstin;
        var doc = new DesignerDocumentData();
        // Company fields go in first; AddPrint stamps the print date and time last, just before
        // the document is returned.
        AddCompany(doc.Fields, company);

        // A non-blank PrintTitle on the voucher type wins; otherwise the category picks a fixed
        // title. For example, a CreditNote with no print title gets "Credit Note", and any
        // category not listed falls back to the voucher type name.
        var title = !string.IsNullOrWhiteSpace(type?.PrintTitle)
            ? type!.PrintTitle
            : v.VoucherCategory switch
            {
                VoucherCategory.Sales or VoucherCategory.PosInvoice => "Tax Invoice",
                VoucherCategory.CreditNote => "Credit Note",
                VoucherCategory.DebitNote => "Debit Note",
                VoucherCategory.Purchase => "Purchase Invoice",
                VoucherCategory.Quotation => "Quotation",
                VoucherCategory.SalesOrder => "Sales Order",
                VoucherCategory.PurchaseOrder => "Purchase Order",
                VoucherCategory.DeliveryNote => "Delivery Note",
                VoucherCategory.Receipt => "Receipt",
                VoucherCategory.Payment => "Payment Voucher",
                _ => v.VoucherTypeName,
            };

        // fields is the same dictionary as doc.Fields, so writes made here and in the helper
        // methods all land in one place.
        var fields = doc.Fields;
        fields["Doc.Title"] = title;
        fields["Doc.Type"] = v.VoucherTypeName;
        fields["Doc.Category"] = v.VoucherCategory.ToString();
        fields["Doc.Number"] = v.VoucherNumber;
        fields["Doc.Date"] = v.VoucherDate;
        fields["Doc.Reference"] = v.ReferenceNumber;
        fields["Doc.Narration"] = v.Narration;
        fields["Doc.Status"] = v.Status.ToString();
        // Declaration & jurisdiction — on the voucher type so each kind prints its own text.
        fields["Doc.Declaration"] = type?.Declaration;
        fields["Doc.Jurisdiction"] = type?.Jurisdiction;
        // e-Invoice — the print shows IRN + Ack + QR; null until generated.
        fields["Doc.IRN"] = v.Irn;
        fields["Doc.AckNo"] = v.IrnAckNo;
        fields["Doc.AckDate"] = v.IrnAckDate;
        fields["Doc.EInvoiceQr"] = v.IrnQrCode;
        fields["Doc.Cashier"] = cashier ?? v.CashierName;
        // The fallback uses ??, so only a null VehicleNumber falls through; an empty string is
        // kept as it is.
        fields["Doc.VehicleNo"] = v.VehicleNumber ?? v.DeliveryVehicleNumber;
        fields["Doc.Transporter"] = v.TransporterName;
        fields["Doc.TransportDocNo"] = v.TransportDocNo;
        fields["Doc.TransportDocDate"] = v.TransportDocDate;
        fields["Doc.DistanceKm"] = v.DistanceKm;
        fields["Doc.DispatchFrom"] = v.DispatchFromAddress;

        // party block — the voucher's own buyer snapshot first, the master's details otherwise
        var partyName = !string.IsNullOrWhiteSpace(v.BuyerName) ? v.BuyerName : v.PartyLedgerName;
        // pState_ is reused for the inter-state test and for the place of supply, so both follow
        // the same buyer-then-master fallback as Party.State. A whitespace-only buyer value counts
        // as not filled in.
        var pState_ = !string.IsNullOrWhiteSpace(v.BuyerState) ? v.BuyerState : pState;
        fields["Party.Name"] = partyName;
        fields["Party.Address"] = !string.IsNullOrWhiteSpace(v.BuyerAddress) ? v.BuyerAddress : pAddress;
        fields["Party.State"] = pState_;
        fields["Party.PinCode"] = !string.IsNullOrWhiteSpace(v.BuyerPincode) ? v.BuyerPincode : pPin;
        fields["Party.Phone"] = !string.IsNullOrWhiteSpace(v.BuyerPhoneNumber) ? v.BuyerPhoneNumber : pPhone;
        fields["Party.GSTIN"] = !string.IsNullOrWhiteSpace(v.BuyerGstin) ? v.BuyerGstin : pGstin;
        // ship-to falls back to the buyer
        var sameShip = v.ShipToSameAsBuyer || string.IsNullOrWhiteSpace(v.ConsigneeName);
        // These read back the Party.* values just written, so ship-to inherits the
        // buyer-then-master fallback; the lines must stay below the Party assignments.
        fields["ShipTo.Name"] = sameShip ? fields["Party.Name"] : v.ConsigneeName;
        fields["ShipTo.Address"] = sameShip ? fields["Party.Address"] : v.ConsigneeAddress;
        fields["ShipTo.State"] = sameShip ? fields["Party.State"] : v.ConsigneeState;
        fields["ShipTo.PinCode"] = sameShip ? fields["Party.PinCode"] : v.ConsigneePincode;
        fields["ShipTo.Phone"] = sameShip ? fields["Party.Phone"] : v.ConsigneePhoneNumber;
        fields["ShipTo.GSTIN"] = sameShip ? fields["Party.GSTIN"] : v.ConsigneeGstin;
        fields["Party.Email"] = party.Email;
        fields["Party.PAN"] = party.Pan;
        fields["Party.ContactPerson"] = party.ContactPerson;
        fields["Party.CreditLimit"] = party.CreditLimit;
        fields["Party.CreditDays"] = (decimal?)party.CreditDays;
        // Balances are stored as magnitudes, with the sign moved to a separate Dr/Cr field: a
        // PreviousBalance of -500 gives 500 and "Cr".
        fields["Party.PreviousBalance"] = party.PreviousBalance is { } pfb ? Math.Abs(pfb) : null;
        fields["Party.PreviousBalanceDrCr"] = DrCr(party.PreviousBalance);
        fields["Party.CurrentBalance"] = party.CurrentBalance is { } cfb ? Math.Abs(cfb) : null;
        fields["Party.CurrentBalanceDrCr"] = DrCr(party.CurrentBalance);
        // this bill / receipt's effect on the balance; null when no post-voucher snapshot was passed
        decimal? thisVoucher = party.PreviousBalance is { } pb && party.CurrentBalance is { } cb ? cb - pb : null;
        // ThisVoucher is the current balance minus the previous one, so it needs both. For
        // example, 8250 before and 23000 after gives 14750 with "Dr".
        fields["Party.ThisVoucher"] = thisVoucher is { } tv ? Math.Abs(tv) : null;
        fields["Party.ThisVoucherDrCr"] = DrCr(thisVoucher);
        fields["Doc.Salesman"] = party.Salesman;
        fields["Doc.Route"] = party.Route;
        // invoice due date = voucher date + party credit days
        fields["Doc.DueDate"] = party.CreditDays is > 0 ? v.VoucherDate.AddDays(party.CreditDays.Value) : null;

        // TaxOnHead adds up the amounts of the ledger lines that GstLedgerNames.Classify puts
        // under any of the given heads, whatever their Dr/Cr side.
        decimal TaxOnHead(GstLedgerNames.Head[] heads) =>
            v.Lines.Where(l => heads.Contains(GstLedgerNames.Classify(l.LedgerName))).Sum(l => l.Amount);

        var cgst = TaxOnHead(new[] { GstLedgerNames.Head.Central });
        var sgst = TaxOnHead(new[] { GstLedgerNames.Head.State });
        var igst = TaxOnHead(new[] { GstLedgerNames.Head.Integrated });
        var gstCombined = TaxOnHead(new[] { GstLedgerNames.Head.Combined });
        // Cess is taken only from lines that Classify leaves at Head.None, so a line already
        // counted under a GST head is not counted twice. CESS must appear as a whole word.
        var gstCess = v.Lines
            .Where(l => GstLedgerNames.Classify(l.LedgerName) == GstLedgerNames.Head.None
                        && HasWord(l.LedgerName, "CESS"))
            .Sum(l => l.Amount);
        // The bill discount counts positive on the party's side and negative on the other.
        var partySide = VoucherParticulars.PartySide(v.VoucherCategory) ?? BalanceType.Debit;
        // TDS and TCS are matched as whole words, and their amounts are added regardless of side.
        // A line named "Discount" that also holds one of these words would be counted in both
        // figures.
        var tdsTcs = v.Lines
            .Where(l => HasWord(l.LedgerName, "TDS") || HasWord(l.LedgerName, "TCS"))
            .Sum(l => l.Amount);
        // Any ledger whose name contains "discount" in any case counts here. A 100 discount line
        // on the party's side adds 100; on the other side it subtracts 100. With no party side
        // known for the category, Debit is taken as the party side.
        var billDiscount = v.Lines
            .Where(l => l.LedgerName.Contains("discount", StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.Side == partySide ? l.Amount : -l.Amount);
        // An IGST posting makes the supply inter-state; with no CGST / SGST posted either,
        // the company's and the party's states decide.
        var isInterstate = igst > 0m
            || (cgst == 0m && sgst == 0m && !string.IsNullOrWhiteSpace(company.State)
                && !string.IsNullOrWhiteSpace(pState_) && !string.Equals(company.State!.Trim(), pState_.Trim(), StringComparison.OrdinalIgnoreCase));
        // A CGST or SGST posting without IGST keeps the supply intra-state. The state comparison
        // trims both values and ignores case, and a blank state on either side also leaves the
        // supply intra-state.
        fields["Doc.IsInterstate"] = isInterstate;
        fields["Doc.PlaceOfSupply"] = pState_;

        // sno is a running serial that is reset before each row list, so each list is numbered
        // from 1.
        var sno = 0;
        foreach (var it in v.ItemLines)
        {
            // For an unknown stock item, TryGetValue leaves im null, and each master-derived
            // column below falls back to null or zero.
            items.TryGetValue(it.StockItemId, out var im);
            // The line's own GST rate comes first, then the item master's rate, then 0.
            var gstPct = it.GstRatePercent ?? im?.GstPercent ?? 0m;
            // Tax on the full line; CGST is half of the ROUNDED tax and SGST the rest,
            // so CGST + SGST always reconciles to Item.TaxAmount.
            var lineTax = Math.Round(it.Amount * gstPct / 100m, 2, MidpointRounding.AwayFromZero);
            // LineDiscount.Of supplies the Gross, Percent, Discount and NetRate columns from the
            // line's quantity, rate and amount.
            var disc = LineDiscount.Of(it.Quantity, it.Rate, it.Amount);
            // MRP value is counted only when the master MRP is positive; otherwise it is 0, which
            // forces Saving to 0. For example, MRP 2499 times quantity 4 gives 9996.
            var lineMrp = im?.Mrp is > 0m and var m ? Math.Round(m * it.Quantity, 2, MidpointRounding.AwayFromZero) : 0m;
            // Example: amount 9000 at 18% gives tax 1620, split as CGST 810 and SGST 810. For a
            // tax of 0.05, CGST rounds 0.025 away from zero to 0.03 and SGST gets the remaining
            // 0.02.
            var lineCgst = isInterstate ? 0m : Math.Round(lineTax / 2m, 2, MidpointRounding.AwayFromZero);
            // IsFree is "Free" only for a zero rate and zero amount on a non-zero quantity;
            // otherwise it is null so the cell prints blank. Saving is the MRP value minus the
            // amount with tax, floored at 0. For example, 9996 - (9000 + 1620) is negative, so
            // Saving is 0.
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Item.SNo"] = (decimal)++sno,
                ["Item.Name"] = it.StockItemName,
                ["Item.Description"] = it.Narration,
                ["Item.Code"] = im?.Code,
                ["Item.Barcode"] = im?.Barcode,
                ["Item.Group"] = im?.Group,
                ["Item.Alias"] = im?.Alias,
                ["Item.Category"] = im?.Category,
                ["Item.HSN"] = it.HsnCode ?? im?.Hsn,
                ["Item.Unit"] = it.UnitSymbol ?? im?.Unit,
                ["Item.Qty"] = it.Quantity,
                ["Item.Rate"] = it.Rate,
                ["Item.Gross"] = disc.Gross,
                ["Item.DiscountPercent"] = disc.Percent,
                ["Item.Discount"] = disc.Discount,
                ["Item.NetRate"] = disc.NetRate,
                ["Item.RateInclTax"] = Math.Round(disc.NetRate * (1m + gstPct / 100m), 2, MidpointRounding.AwayFromZero),
                ["Item.IsFree"] = it.Rate == 0m && it.Amount == 0m && it.Quantity != 0m ? "Free" : null,
                ["Item.Amount"] = it.Amount,
                ["Item.MRP"] = im?.Mrp,
                ["Item.GSTPercent"] = gstPct,
                ["Item.TaxAmount"] = lineTax,
                ["Item.CGST"] = lineCgst,
                ["Item.SGST"] = isInterstate ? 0m : lineTax - lineCgst,
                ["Item.IGST"] = isInterstate ? lineTax : 0m,
                ["Item.AmountWithTax"] = it.Amount + lineTax,
                ["Item.MrpValue"] = lineMrp,
                ["Item.Saving"] = lineMrp > 0m ? Math.Max(0m, lineMrp - (it.Amount + lineTax)) : 0m,
            };
            doc.Items.Add(row);
        }

        sno = 0;
        // One row per ledger line in posting order. The Debit and Credit columns each carry the
        // amount on their own side and 0 on the other.
        foreach (var l in v.Lines)
        {
            // Line.BillRefs joins the line's bill references with commas; it is null when the line
            // has no allocations.
            doc.Ledgers.Add(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Line.SNo"] = (decimal)++sno,
                ["Line.Ledger"] = l.LedgerName,
                ["Line.Side"] = l.Side == BalanceType.Debit ? "Dr" : "Cr",
                ["Line.Debit"] = l.Side == BalanceType.Debit ? l.Amount : 0m,
                ["Line.Credit"] = l.Side == BalanceType.Credit ? l.Amount : 0m,
                ["Line.Amount"] = l.Amount,
                ["Line.Narration"] = l.Narration,
                ["Line.BillRefs"] = l.BillAllocations is { Count: > 0 } bs
                    ? string.Join(", ", bs.Select(x => x.BillReference)) : null,
            });
        }

        // HSN-wise summary — grouped by HSN + GST rate.
        var hsn = doc.Items
            .Where(r => DesignerExpression.ToNumber(r["Item.GSTPercent"]) > 0m || !DesignerExpression.IsBlank(r["Item.HSN"]))
            .GroupBy(r => (Code: DesignerExpression.ToText(r["Item.HSN"]).Trim(), Rate: DesignerExpression.ToNumber(r["Item.GSTPercent"])))
            .OrderBy(g => g.Key.Code, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Rate)
            .Select(g => (
                Code: g.Key.Code,
                Rate: g.Key.Rate,
                Taxable: g.Sum(r => DesignerExpression.ToNumber(r["Item.Amount"])),
                Cgst: g.Sum(r => DesignerExpression.ToNumber(r["Item.CGST"])),
                Sgst: g.Sum(r => DesignerExpression.ToNumber(r["Item.SGST"])),
                Igst: g.Sum(r => DesignerExpression.ToNumber(r["Item.IGST"]))))
            .ToList();
        // A rounding residue (up to 1.00 per head) between the posted CGST / SGST / IGST and the
        // item rows is absorbed into the group with the largest taxable value, so the summary
        // tallies to the posted totals.
        if (hsn.Count > 0)
        {
            // The summary built above drops items with a zero GST rate and a blank HSN code. It
            // groups the rest by trimmed HSN text and rate, orders them by code (ordinal) and then
            // by rate, and sums taxable value and tax per group. ch is the index of the group with
            // the largest taxable value.
            var ch = hsn.IndexOf(hsn.MaxBy(h => h.Taxable));
            // A head with nothing posted gets no residue, so its column keeps the item-row sums.
            // For example, posted CGST 1125 against row sums of 1124.99 leaves a residue of 0.01.
            var residueCgst = cgst != 0m ? cgst - hsn.Sum(h => h.Cgst) : 0m;
            var residueSgst = sgst != 0m ? sgst - hsn.Sum(h => h.Sgst) : 0m;
            var residueIgst = igst != 0m ? igst - hsn.Sum(h => h.Igst) : 0m;
            // The adjustment is made only when all three residues are within 1.00; if any is
            // larger, the summary stays as the summed item rows.
            if (Math.Abs(residueCgst) <= 1m
                && Math.Abs(residueSgst) <= 1m
                && Math.Abs(residueIgst) <= 1m)
            {
                // Only the three tax columns of the chosen group change; its code, rate and
                // taxable value stay as summed.
                hsn[ch] = (hsn[ch].Code, hsn[ch].Rate, hsn[ch].Taxable,
                    hsn[ch].Cgst + residueCgst, hsn[ch].Sgst + residueSgst, hsn[ch].Igst + residueIgst);
            }
        }

        sno = 0;
        foreach (var h in hsn)
        {
            doc.Hsn.Add(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Hsn.SNo"] = (decimal)++sno,
                ["Hsn.Code"] = h.Code,
                ["Hsn.Rate"] = h.Rate,
                ["Hsn.Taxable"] = h.Taxable,
                ["Hsn.CGST"] = h.Cgst,
                ["Hsn.SGST"] = h.Sgst,
                ["Hsn.IGST"] = h.Igst,
                ["Hsn.Tax"] = h.Cgst + h.Sgst + h.Igst,
            });
        }

        // totals
        var party_ = v.PartyLedgerId is { } pid ? pid : Guid.Empty;
        // With no party ledger id the amount is 0. On sales and POS bills it sums every positive
        // debit line except round-off and discount lines. On other categories it sums the party
        // ledger's lines, whatever their side.
        var partyAmount = party_ != Guid.Empty
            ? (v.VoucherCategory is VoucherCategory.Sales or VoucherCategory.PosInvoice
                ? v.Lines.Where(l => l.Side == BalanceType.Debit && l.Amount > 0m
                    && !l.LedgerName.Contains("round", StringComparison.OrdinalIgnoreCase)
                    && !l.LedgerName.Contains("discount", StringComparison.OrdinalIgnoreCase)).Sum(l => l.Amount)
                : v.Lines.Where(l => l.LedgerId == party_).Sum(l => l.Amount))
            : 0m;
        // The party ledger's own lines give the bill amount (on sales and POS bills, all tender
        // legs, the party's credit share included); without a party, or when they sum to
        // zero or less, the larger of the debit and credit totals is used instead.
        var grand = partyAmount > 0 ? partyAmount : Math.Max(v.DebitTotal, v.CreditTotal);
        // With no ledger lines at all, the grand total is rebuilt as item amounts plus item-row
        // tax, replacing the value chosen above.
        if (v.Lines.Count == 0) grand = v.ItemLines.Sum(i => i.Amount) + doc.Items.Sum(r => DesignerExpression.ToNumber(r["Item.TaxAmount"]));
        // A credited round-off counts positive and a debited one negative, so a 0.40 credit gives
        // +0.40.
        var roundOff = v.Lines.Where(l => l.LedgerName.Contains("round", StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.Side == BalanceType.Credit ? l.Amount : -l.Amount);
        var taxableValue = v.ItemLines.Sum(i => i.Amount);
        // The posted tax sums all five heads. With the sample numbers, Total.Charges below comes
        // out as 14750 - 12500 - 2250 - 0 + 0 = 0.
        var tax = cgst + sgst + igst + gstCombined + gstCess;
        // With no ledger lines there are no posted heads, so tax falls back to the item rows,
        // matching the grand total rebuilt above.
        if (v.Lines.Count == 0) tax = doc.Items.Sum(r => DesignerExpression.ToNumber(r["Item.TaxAmount"]));

        fields["Total.Qty"] = v.ItemLines.Sum(i => i.Quantity);
        fields["Total.Items"] = (decimal)v.ItemLines.Count;
        fields["Total.Taxable"] = taxableValue;
        // The CGST, SGST and IGST totals use the same fallback: item-row sums when no ledger lines
        // exist, posted amounts otherwise.
        fields["Total.CGST"] = v.Lines.Count == 0 ? doc.Items.Sum(r => DesignerExpression.ToNumber(r["Item.CGST"])) : cgst;
        fields["Total.SGST"] = v.Lines.Count == 0 ? doc.Items.Sum(r => DesignerExpression.ToNumber(r["Item.SGST"])) : sgst;
        fields["Total.IGST"] = v.Lines.Count == 0 ? doc.Items.Sum(r => DesignerExpression.ToNumber(r["Item.IGST"])) : igst;
        fields["Total.Tax"] = tax;
        fields["Total.RoundOff"] = roundOff;
        // other charges: what the grand total holds beyond the taxable value, the tax and the
        // round-off (with the bill discount added back), never below zero
        fields["Total.Charges"] = v.ItemLines.Count == 0
            ? 0m
            : Math.Max(0m, grand - taxableValue - tax - roundOff + billDiscount);
        fields["Total.Cess"] = gstCess;
        fields["Total.TdsTcs"] = tdsTcs;
        // Item discount is summed from the rows, so it reflects LineDiscount's figures rather than
        // any ledger line.
        var itemDiscount = doc.Items.Sum(r => DesignerExpression.ToNumber(r["Item.Discount"]));
        fields["Total.Gross"] = doc.Items.Sum(r => DesignerExpression.ToNumber(r["Item.Gross"]));
        fields["Total.ItemDiscount"] = itemDiscount;
        fields["Total.BillDiscount"] = billDiscount;
        fields["Total.Discount"] = itemDiscount + billDiscount;
        fields["Total.MrpValue"] = doc.Items.Sum(r => DesignerExpression.ToNumber(r["Item.MrpValue"]));
        // Only a positive bill discount adds to the saving; a negative one leaves the MRP saving
        // as it is.
        fields["Total.Saving"] = doc.Items.Sum(r => DesignerExpression.ToNumber(r["Item.Saving"])) + Math.Max(0m, billDiscount);
        fields["Total.Grand"] = grand;
        // The amount in words is derived from the same grand total printed in Total.Grand.
        fields["Total.InWords"] = DesignerExpression.AmountInWords(grand);
        fields["Total.Debit"] = v.DebitTotal;
        fields["Total.Credit"] = v.CreditTotal;

        // AddTaxRates reads Total.CGST, Total.SGST and Total.IGST from the fields, so this call
        // must stay after those writes.
        AddTaxRates(doc, gstCess, isInterstate);
        AddTenders(doc, v);
        AddVoucherDetails(doc, v);
        // Bill.UpiPayLink — a UPI deep link for QR codes; needs a UPI ID on the company.
        fields["Bill.UpiPayLink"] = UpiPayLink(company.UpiId, company.Name, grand, v.VoucherNumber);
        // AddPrint is called last, so the print stamp reflects the moment of building.
        AddPrint(fields);
        return doc;
    }

    /// <summary>The GST tax box: one row per GST rate — taxable value, CGST, SGST, IGST and cess.
    /// A rounding residue against the posted CGST / SGST / IGST is folded into the rate with the
    /// largest taxable value, and the cess is spread by taxable value (the rest to the last row),
    /// so the columns tally to the totals.</summary>
    private static void AddTaxRates(DesignerDocumentData d, decimal cess, bool interstate)
    {
        // Rows are grouped by GST rate only, regardless of HSN, and ordered by ascending rate.
        var rates = d.Items
            .GroupBy(r => DesignerExpression.ToNumber(r["Item.GSTPercent"]))
            .OrderBy(g => g.Key)
            .Select(g => (
                Rate: g.Key,
                Taxable: g.Sum(r => DesignerExpression.ToNumber(r["Item.Amount"])),
                Cgst: g.Sum(r => DesignerExpression.ToNumber(r["Item.CGST"])),
                Sgst: g.Sum(r => DesignerExpression.ToNumber(r["Item.SGST"])),
                Igst: g.Sum(r => DesignerExpression.ToNumber(r["Item.IGST"]))))
            .ToList();
        // With no item rows, no tax-rate rows are added.
        if (rates.Count == 0) return;

        var f = d.Fields;
        // Posted reads a total back from the fields; a missing key passes null to ToNumber.
        decimal Posted(string key) => DesignerExpression.ToNumber(f.TryGetValue(key, out var o) ? o : null);

        var top = rates.IndexOf(rates.MaxBy(r => r.Taxable));
        // Residues are measured against the Total.* fields. When the voucher has no ledger lines,
        // those fields already hold the item-row sums, so every residue is zero.
        var residueCgst = Posted("Total.CGST") - rates.Sum(r => r.Cgst);
        var residueSgst = Posted("Total.SGST") - rates.Sum(r => r.Sgst);
        var residueIgst = Posted("Total.IGST") - rates.Sum(r => r.Igst);
        // As in the HSN summary, the fold-in happens only when all three residues are within 1.00.
        if (Math.Abs(residueCgst) <= 1m && Math.Abs(residueSgst) <= 1m && Math.Abs(residueIgst) <= 1m)
        {
            rates[top] = (rates[top].Rate, rates[top].Taxable,
                rates[top].Cgst + residueCgst, rates[top].Sgst + residueSgst, rates[top].Igst + residueIgst);
        }

        var taxableValue = rates.Sum(r => r.Taxable);
        var tcess = cess;
        for (var ti = 0; ti < rates.Count; ti++)
        {
            var h = rates[ti];
            // Cess is spread by taxable value, each share rounded to 2 places, and the last row
            // takes whatever remains. For example, cess 10 over three equal rows gives 3.33, 3.33
            // and 3.34, so the column adds up to 10.
            var tc = ti == rates.Count - 1
                ? tcess
                : taxableValue == 0m ? 0m : Math.Round(cess * h.Taxable / taxableValue, 2, MidpointRounding.AwayFromZero);
            tcess -= tc;
            // A row with any IGST prints as inter-state even when the bill flag is false. An
            // intra-state rate is halved, so 18% prints as 9% CGST and 9% SGST.
            var rowIntra = !interstate && h.Igst == 0m;
            // CessRate is the row's cess as a percent of its base; 3 of cess on 300 gives 1.00. A
            // zero base gives 0 instead of dividing.
            d.TaxRates.Add(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["TaxRate.SNo"] = (decimal)(ti + 1),
                ["TaxRate.Rate"] = h.Rate,
                ["TaxRate.CGSTRate"] = rowIntra ? h.Rate / 2m : 0m,
                ["TaxRate.SGSTRate"] = rowIntra ? h.Rate / 2m : 0m,
                ["TaxRate.IGSTRate"] = rowIntra ? 0m : h.Rate,
                ["TaxRate.CessRate"] = h.Taxable == 0m ? 0m : Math.Round(tc * 100m / h.Taxable, 2, MidpointRounding.AwayFromZero),
                ["TaxRate.Base"] = h.Taxable,
                ["TaxRate.CGST"] = h.Cgst,
                ["TaxRate.SGST"] = h.Sgst,
                ["TaxRate.IGST"] = h.Igst,
                ["TaxRate.Cess"] = tc,
                ["TaxRate.Tax"] = h.Cgst + h.Sgst + h.Igst + tc,
                ["TaxRate.Total"] = h.Taxable + h.Cgst + h.Sgst + h.Igst + tc,
            });
        }
    }

    /// <summary>A posted bill reference in plain words.</summary>
    public static string BillRefLabel(BillRefType t) => t switch
    {
        BillRefType.AgainstReference => "Agst Ref",
        BillRefType.NewReference => "New Ref",
        BillRefType.Advance => "Advance",
        BillRefType.OnAccount => "On Account",
        var other => other.ToString(),
    };

    /// <summary>
    /// Payment and Contra take the party as the debit side and Receipt as the credit side; other
    /// categories collect bill references from every line.
    /// </summary>
    private static void AddVoucherDetails(DesignerDocumentData d, VoucherDto v)
    {
        var fields = d.Fields;
        // The party side is implied by the category; other categories take every line.
        var partyIsDebit = v.VoucherCategory switch
        {
            VoucherCategory.Contra or VoucherCategory.Payment => true,
            VoucherCategory.Receipt => false,
            _ => (bool?)null,
        };
        var scope = v.Lines
            .Where(l => partyIsDebit is null || (l.Side == BalanceType.Debit) == partyIsDebit)
            .ToList();
        // Bill rows are numbered in one sequence across all lines in scope.
        var sno = 0;
        // A null BillAllocations list is treated as empty.
        foreach (var l in scope)
            foreach (var bs in l.BillAllocations ?? Array.Empty<BillAllocationDto>())
            {
                if (bs.Amount == 0m) continue; // zero-amount references are not printed
                d.Bills.Add(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["BillRef.SNo"] = (decimal)++sno,
                    ["BillRef.Type"] = BillRefLabel(bs.RefType),
                    ["BillRef.Number"] = bs.BillReference,
                    ["BillRef.Amount"] = bs.Amount,
                    ["BillRef.DueDate"] = bs.DueDate,
                    ["BillRef.Ledger"] = l.LedgerName,
                });
            }
        // The settlement in one line: "Agst Ref … / Advance … / On Account …".
        fields["Doc.BillRefs"] = d.Bills.Count == 0 ? null
            : string.Join("; ", d.Bills.Select(r => $"{r["BillRef.Type"]} {r["BillRef.Number"]} {((decimal)r["BillRef.Amount"]!).ToString("N2", InIndia)}".Replace("  ", " ")));
        // Above, a blank bill number would leave a double space, which Replace collapses. Amounts
        // use Indian grouping, so 300000 prints as 3,00,000.00. PaidThrough lists the distinct
        // ledgers on the side opposite the party, and only for the three categories that set a
        // party side.
        fields["Doc.PaidThrough"] = partyIsDebit is null ? null
            : string.Join(", ", v.Lines.Where(l => (l.Side == BalanceType.Debit) != partyIsDebit).Select(l => l.LedgerName).Distinct());
        // CollectedBy is printed only on receipts; other categories get null.
        fields["Doc.CollectedBy"] = v.VoucherCategory == VoucherCategory.Receipt ? v.CollectedBy : null;
        fields["Doc.EnteredBy"] = v.CreatedByName;
        // The UTC creation time is shifted to the business offset and printed with a fixed
        // invariant pattern of day, short month, year and 12-hour time; it is null when the
        // creation time is missing.
        fields["Doc.EnteredAt"] = v.CreatedAtUtc?.ToOffset(BusinessClock.Offset).ToString("dd-MMM-yyyy hh:mm tt", Inv);
    }

    /// <summary>
    /// Inv is used for parsing narration amounts and for fixed patterns; InIndia is used for Indian
    /// digit grouping of printed amounts.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo InIndia = CultureInfo.GetCultureInfo("en-IN");
    // Cash given and change returned are read back from the cash leg's narration
    // ("Given: … Return: …"); a narration that merely begins with "Cash" does not match.
    private static readonly Regex GivenRx = new(@"Given:\s*₹?\s*([\d,]+(?:\.\d+)?)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Commas in the captured amount are stripped before parsing, so "Given: 2,000" reads as 2000.
    /// </summary>
    private static readonly Regex ReturnRx = new(@"Return:\s*₹?\s*([\d,]+(?:\.\d+)?)", RegexOptions.IgnoreCase);

    /// <summary>The payment mode of a tender leg, from its narration; the party's own leg is
    /// "Credit", anything else keeps the ledger name.</summary>
    internal static string TenderMode(string? narration, string ledgerName, bool isParty)
    {
        // A null narration becomes an empty string, so the prefix checks never see null.
        var n = narration?.Trim() ?? string.Empty;
        // This is a case-insensitive prefix match, and the first mode in the list that matches
        // wins: "upi ref 123" gives "UPI".
        foreach (var mode in new[] { "Cash", "UPI", "Card", "Cheque", "Exchange", "Coupon", "Scrap", "Wallet" })
            if (n.StartsWith(mode, StringComparison.OrdinalIgnoreCase)) return mode;
        // Credit is checked only after the mode list, so a party leg whose narration starts with
        // "Cash" still reports Cash.
        if ((n.StartsWith("On credit", StringComparison.OrdinalIgnoreCase)
             || n.StartsWith("Credit", StringComparison.OrdinalIgnoreCase)) || isParty) return "Credit";
        return ledgerName;
    }

    /// <summary>
    /// The field resets run before the category check, so non-sales vouchers also get explicit
    /// nulls for these keys.
    /// </summary>
    private static void AddTenders(DesignerDocumentData d, VoucherDto v)
    {
        // Reset first so a voucher without tenders prints no stale values.
        d.Fields["Bill.CashGiven"] = null;
        d.Fields["Bill.ChangeReturned"] = null;
        d.Fields["Bill.Tenders"] = null;
        // Only sales and POS bills print payment modes.
        if (v.VoucherCategory is not (VoucherCategory.Sales or VoucherCategory.PosInvoice)) return;
        // The same filter as partyAmount in ForVoucher, so the tender amounts add up to the grand
        // total whenever a party ledger is set and that sum is positive. Keep the two filters in
        // step.
        var legs = v.Lines.Where(l => l.Side == BalanceType.Debit && l.Amount > 0m
                    && !l.LedgerName.Contains("round", StringComparison.OrdinalIgnoreCase) && !l.LedgerName.Contains("discount", StringComparison.OrdinalIgnoreCase)).ToList();
        var sno = 0;
        foreach (var l in legs)
        {
            // The party's own leg is found by comparing ledger ids, not names.
            var mode = TenderMode(l.Narration, l.LedgerName, l.LedgerId == v.PartyLedgerId);
            d.Tenders.Add(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Tender.SNo"] = (decimal)++sno,
                ["Tender.Mode"] = mode,
                ["Tender.Ledger"] = l.LedgerName,
                ["Tender.Amount"] = l.Amount,
                ["Tender.Note"] = l.Narration,
            });
            var n = l.Narration;
            // When several legs carry Given or Return text, later legs overwrite earlier ones, so
            // the last match wins. A value that fails to parse leaves the previous value in place.
            if (n is null) continue;
            var g = GivenRx.Match(n);
            if (g.Success && decimal.TryParse(g.Groups[1].Value.Replace(",", ""), NumberStyles.Number, Inv, out var given))
                d.Fields["Bill.CashGiven"] = given;
            var r = ReturnRx.Match(n);
            if (r.Success && decimal.TryParse(r.Groups[1].Value.Replace(",", ""), NumberStyles.Number, Inv, out var back))
                d.Fields["Bill.ChangeReturned"] = back;
        }
        // The one-line summary joins each tender as its mode and an Indian-grouped amount,
        // separated by " · ".
        if (d.Tenders.Count > 0)
            d.Fields["Bill.Tenders"] = string.Join(" · ", d.Tenders.Select(t => $"{t["Tender.Mode"]} {((decimal)t["Tender.Amount"]!).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"))}"));
    }

    // UPI deep link with the bill amount filled in, for a QR code on the bill.
    internal static string? UpiPayLink(string? upiId, string? payee, decimal amount, string? billNo)
    {
        // EscapeDataString percent-encodes reserved characters in the payee, UPI id and note.
        string E(string s) => Uri.EscapeDataString(s); // spaces as %20, not +
        // A blank UPI id, or one without '@', gives no link.
        if (string.IsNullOrWhiteSpace(upiId) || !upiId.Contains('@')) return null;
        // The amount is always written with two decimals and invariant digits, so 14750 becomes
        // "14750.00". The note is "Bill " followed by the bill number.
        return $"upi://pay?pa={E(upiId.Trim())}&pn={E(payee!)}&am={amount.ToString("0.00", Inv)}&cu=INR&tn={E("Bill " + billNo)}";
    }

    /// <summary>One label per copy, with repeat metadata so the face can print "Copy 2 of 5".</summary>
    public static List<DesignerDocumentData> ForLabels(
        IEnumerable<DesignerLabelRequest> requests,
        IReadOnlyDictionary<Guid, DesignerItemInfo> items,
        DesignerCompanyInfo company)
    {
        var list = new List<DesignerDocumentData>();
        // n numbers labels across all requests and copies, while Label.Copy restarts at 1 for each
        // request.
        var n = 0;
        foreach (var req in requests)
        {
            // A request for an unknown item is skipped without using up a label number.
            if (!items.TryGetValue(req.StockItemId, out var im)) continue;
            // Copies are clamped to 0..1000, so a zero or negative count prints no labels for that
            // request.
            var copies = Math.Clamp(req.Copies, 0, 1000);
            for (var c = 1; c <= copies; c++)
            {
                var doc = new DesignerDocumentData();
                AddCompany(doc.Fields, company);
                // A price on the request overrides the item's sales rate.
                var price = req.Price ?? im.SalesRate;
                var fields = doc.Fields;
                fields["Item.Name"] = im.Name;
                fields["Item.Code"] = im.Code;
                // A blank barcode falls back to the item code, so the barcode field still has a
                // value to encode.
                fields["Item.Barcode"] = string.IsNullOrWhiteSpace(im.Barcode) ? im.Code : im.Barcode;
                fields["Item.Alias"] = im.Alias;
                fields["Item.Group"] = im.Group;
                fields["Item.Category"] = im.Category;
                fields["Item.Description"] = im.Description;
                fields["Item.HSN"] = im.Hsn;
                fields["Item.Unit"] = im.Unit;
                fields["Item.GSTPercent"] = im.GstPercent ?? 0m;
                fields["Item.Rate"] = price;
                // Example: price 549 at 5% GST gives 576.45; a missing GST rate counts as 0.
                fields["Item.RateInclTax"] = Math.Round(price * (1m + (im.GstPercent ?? 0m) / 100m), 2, MidpointRounding.AwayFromZero);
                fields["Item.MRP"] = req.Mrp ?? im.Mrp;
                fields["Item.Batch"] = req.Batch;
                fields["Item.MfgDate"] = req.MfgDate;
                fields["Item.ExpDate"] = req.ExpDate;
                fields["Label.Number"] = (decimal)++n;
                fields["Label.Copy"] = (decimal)c;
                fields["Label.Copies"] = (decimal)copies;
                AddPrint(fields);
                list.Add(doc);
            }
        }
        return list;
    }

    /// <summary>
    /// Null stays null, positive gives "Dr", negative gives "Cr", and zero gives an empty string,
    /// so a zero balance prints no side.
    /// </summary>
    private static string? DrCr(decimal? balance) =>
        balance is null ? null : balance > 0 ? "Dr" : balance < 0 ? "Cr" : string.Empty;

    /// <summary>
    /// The word is matched between \b boundaries, so "CESS" matches "Cess on goods" but not
    /// "Process". Callers pass plain letters, which the pattern uses as they are.
    /// </summary>
    private static bool HasWord(string? text, string word) =>
        text is not null && Regex.IsMatch(text, $@"\b{word}\b", RegexOptions.IgnoreCase);

    private static void AddCompany(Dictionary<string, object?> f, DesignerCompanyInfo c)
    {
        f["Company.Name"] = c.Name;
        f["Company.Address"] = c.Address;
        f["Company.State"] = c.State;
        f["Company.PinCode"] = c.PinCode;
        f["Company.Phone"] = c.Phone;
        f["Company.Email"] = c.Email;
        f["Company.GSTIN"] = c.Gstin;
        f["Company.PAN"] = c.Pan;
        f["Company.CIN"] = c.Cin;
        f["Company.BankName"] = c.BankName;
        f["Company.BankAccount"] = c.BankAccount;
        f["Company.BankIFSC"] = c.BankIfsc;
        f["Company.BankBranch"] = c.BankBranch;
        f["Company.UPI"] = c.UpiId;
    }

    private static void AddPrint(Dictionary<string, object?> f)
    {
        // The print time uses the business clock's offset, not the server's local zone; the date
        // and time come from the same instant.
        var now = DateTimeOffset.UtcNow.ToOffset(BusinessClock.Offset).DateTime;
        f["Print.Date"] = DateOnly.FromDateTime(now);
        // Print.Time is fixed 12-hour text with AM/PM; Print.Date stays a date value for the
        // format to render.
        f["Print.Time"] = now.ToString("hh:mm tt", Inv);
    }

    // Sample data — a representative voucher so the designer's Preview tab works on a
    // brand-new type with nothing saved yet.
    public static DesignerCompanyInfo SampleCompany => new(
        Name: "Sunrise Traders", Address: "12, Market Road, Gandhi Nagar",
        State: "Karnataka", PinCode: "560009", Phone: "080-41234567",
        Email: "accounts@sunrise.example", Gstin: "29ABCDE1234F1Z5", Pan: "ABCDE1234F",
        Cin: null, BankName: "State Bank of India", BankAccount: "30012345678",
        BankIfsc: "SBIN0001234", BankBranch: "Gandhi Nagar", UpiId: "sunrise@sbi", null);

    /// <summary>
    /// Builds a balanced sales voucher, 14750 debit against 12500 sales plus 1125 CGST plus 1125
    /// SGST, with two items, party details and item masters, then runs ForVoucher so previews use
    /// the same path as real vouchers.
    /// </summary>
    public static DesignerDocumentData SampleDocument()
    {
        var rice = Guid.NewGuid();
        var oil = Guid.NewGuid();
        var party = Guid.NewGuid();
        var voucherId = Guid.NewGuid();
        var typeId = Guid.NewGuid();
        var userId = Guid.NewGuid();
        var lines = new List<VoucherLineDto>();
        var items = new List<VoucherItemLineDto>();
        // The party line carries one new-reference allocation, so the bill-wise rows have sample
        // data.
        lines.Add(new VoucherLineDto(Guid.NewGuid(), party, "Ravi Enterprises", BalanceType.Debit, 14750m, null, null,
            new List<BillAllocationDto> { new(Guid.NewGuid(), BillRefType.NewReference, "SA/2627/0042", 14750m, BusinessClock.Today.AddDays(30), false) }, null));
        lines.Add(new VoucherLineDto(Guid.NewGuid(), Guid.NewGuid(), "Sales Account", BalanceType.Credit, 12500m, null, null));
        lines.Add(new VoucherLineDto(Guid.NewGuid(), Guid.NewGuid(), "CGST", BalanceType.Credit, 1125m, null, null));
        lines.Add(new VoucherLineDto(Guid.NewGuid(), Guid.NewGuid(), "SGST", BalanceType.Credit, 1125m, null, null));
        // Both items are at 18%: 9000 gives 1620 and 3500 gives 630, totalling 2250, which equals
        // the posted 1125 + 1125, so every residue is zero. With only CGST and SGST posted, the
        // sample is intra-state.
        items.Add(new VoucherItemLineDto(Guid.NewGuid(), rice, "Basmati Rice Premium 25 Kg", "Bag", 4m, 2250m, 9000m, "Lot 7", "10063020", 18m, true));
        items.Add(new VoucherItemLineDto(Guid.NewGuid(), oil, "Sunflower Oil 5 L", "Can", 5m, 750m, 3500m, null, "15121110", 18m, true));
        // The positional arguments must follow VoucherDto's constructor order; a shift would move
        // values into other fields without any error.
        var v = new VoucherDto(
            voucherId, typeId, userId,
            VoucherTypeName: "Sales",
            VoucherCategory: VoucherCategory.Sales,
            VoucherNumber: "SA/2627/0042",
            VoucherDate: BusinessClock.Today,
            Narration: "Delivered with PO-4821",
            ReferenceNumber: "PO-4821",
            Status: VoucherStatus.Posted,
            DebitTotal: 14750m,
            CreditTotal: 14750m,
            Lines: lines,
            ItemLines: items,
            null, null, null, null,
            "Ravi Enterprises", "45, Station Road, Mysuru", "Karnataka", "29AAACR5055K1Z8", true,
            null, null, null, null, "570001", "98450 12345",
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, false, null, party, "Ravi Enterprises",
            null, null, null, null, null, null,
            null, null, null, null, null,
            null, null, null, null, null, null, null, null);
        // The party's address fields are null, so the voucher's buyer snapshot supplies them.
        // Balances of 8250 and 23000 make ThisVoucher 14750 Dr, matching the bill.
        var party2 = new DesignerPartyInfo(
            Address: null, State: null, PinCode: null, Phone: null, Gstin: null, Email: "ravi@example.com",
            Pan: "AAACR5055K", ContactPerson: "Ravi Kumar", CreditDays: 30,
            CreditLimit: 100000m, Salesman: "Suresh", Route: "Mysuru City",
            PreviousBalance: 8250m, CurrentBalance: 23000m);
        // With these MRPs both item savings come out 0, since the amounts with tax exceed the MRP
        // values.
        var items2 = new Dictionary<Guid, DesignerItemInfo>
        {
            [rice] = new(rice, "Basmati Rice Premium 25 Kg", "RICE-25", "8901234567890", null,
                "10063020", 18m, "Bag", 2250m, 2499m, "Grocery", null, null),
            [oil] = new(oil, "Sunflower Oil 5 L", "OIL-5L", "8907654321098", null,
                "15121110", 18m, "Can", 700m, 799m, "Grocery", null, null),
        };
        // A null type gives the category title, "Tax Invoice" for a sales voucher.
        return ForVoucher(v, type: null, SampleCompany, items: items2, party2, cashier: "Counter 1");
    }

    public static List<DesignerDocumentData> SampleLabels(int count)
    {
        var id = Guid.NewGuid();
        var items = new Dictionary<Guid, DesignerItemInfo>
        {
            [id] = new(id, "Basmati Rice Premium 5 Kg", "RICE-5", "8901234567890", "BR5", "10063020", 5m, "Bag", 549m, 599m, "Grocery", null, null),
        };
        // The sample count is clamped to 1..200 before ForLabels applies its own 0..1000 clamp.
        var req = new DesignerLabelRequest(id, Math.Clamp(count, 1, 200), "B-2611", BusinessClock.Today, BusinessClock.Today.AddMonths(12));
        return ForLabels(new[] { req }, items, SampleCompany);
    }

    /// <summary>The catalog tagged for one voucher kind — the label kind keeps the item fields
    /// only, the document kinds keep the document and party fields.</summary>
    public static IReadOnlyList<DesignerFieldDto> Catalog(string kind)
    {
        // The label kind samples a single label; every other kind samples the full voucher
        // document.
        var sample = kind == "BarcodeLabel" ? SampleLabels(1)[0] : SampleDocument();
        var fields = new List<DesignerFieldDto>();

        // Document-scope keys read the sample's fields; row-scope keys read the first row of the
        // list that RowsOf returns for the source. An absent value gives a null sample.
        string? Sample(string key, bool row = false, string? source = null)
        {
            object? value = null;
            if (!row)
                sample.Fields.TryGetValue(key, out value);
            else
            {
                var rows = sample.RowsOf(source);
                if (rows is { Count: > 0 }) rows[0].TryGetValue(key, out value);
            }
            return value is null ? null : DesignerExpression.ToText(value);
        }

        void Add(string key, string label, string group, string scope, string type, string? fmt = null, string? source = null)
        {
            // Only the listed scopes read their sample from the first row; any other scope reads
            // from the document fields.
            var row = scope is "items" or "ledgers" or "hsn" or "taxrates" or "tenders";
            fields.Add(new DesignerFieldDto(key, label, group, scope, type,
                Sample(key, row, source ?? scope), fmt ?? DefaultFormat(type)));
        }

        // Company fields are listed for every kind, labels included.
        foreach (var (key, label) in new[]
        {
            ("Company.Name", "Company name"), ("Company.Address", "Company address"),
            ("Company.State", "Company state"), ("Company.PinCode", "Company PIN code"),
            ("Company.Phone", "Company phone"), ("Company.Email", "Company e-mail"),
            ("Company.GSTIN", "Company GSTIN"), ("Company.PAN", "Company PAN"),
            ("Company.CIN", "Company CIN"), ("Company.BankName", "Bank name"),
            ("Company.BankAccount", "Bank account no."), ("Company.BankIFSC", "Bank IFSC"),
            ("Company.BankBranch", "Bank branch"), ("Company.UPI", "UPI ID"),
        }) Add(key, label, "Company", "document", "text");

        // The label kind returns early with only item, price, batch, label and print fields.
        if (kind == "BarcodeLabel")
        {
            Add("Item.Name", "Item name", "Item", "label", "text");
            Add("Item.Code", "Item code / part no.", "Item", "label", "text");
            Add("Item.Barcode", "Barcode", "Item", "label", "text");
            Add("Item.Alias", "Alias", "Item", "label", "text");
            Add("Item.Group", "Item group", "Item", "label", "text");
            Add("Item.Category", "Category", "Item", "label", "text");
            Add("Item.Description", "Description", "Item", "label", "text");
            Add("Item.HSN", "HSN / SAC", "Item", "label", "text");
            Add("Item.Unit", "Unit", "Item", "label", "text");
            Add("Item.GSTPercent", "GST %", "Item", "label", "percent");
            Add("Item.Rate", "Selling price", "Price", "label", "money");
            Add("Item.RateInclTax", "Price incl. GST", "Price", "label", "money");
            Add("Item.MRP", "MRP", "Price", "label", "money");
            Add("Item.Batch", "Batch no.", "Batch", "label", "text");
            Add("Item.MfgDate", "Mfg. date", "Batch", "label", "date");
            Add("Item.ExpDate", "Expiry date", "Batch", "label", "date");
            Add("Label.Number", "Label no.", "Label", "label", "number", "0");
            Add("Label.Copy", "Copy no. of this item", "Label", "label", "number", "0");
            Add("Label.Copies", "Copies of this item", "Label", "label", "number", "0");
            Add("Print.Date", "Printed on", "Print", "label", "date");
            return fields;
        }

        foreach (var (key, label, type) in new[]
        {
            ("Doc.Title", "Title (Tax Invoice ...)", "text"),
            ("Doc.Type", "Voucher type", "text"),
            ("Doc.Category", "Voucher category (Sales, Purchase ...)", "text"),
            ("Doc.IsInterstate", "Interstate supply (TRUE / FALSE)", "text"),
            ("Doc.Number", "Number", "text"), ("Doc.Date", "Date", "date"),
            ("Doc.Reference", "Reference / PO no.", "text"), ("Doc.Narration", "Narration", "text"),
            ("Doc.Status", "Status", "text"), ("Doc.PlaceOfSupply", "Place of supply", "text"),
            ("Doc.Declaration", "Declaration (voucher type)", "text"),
            ("Doc.Jurisdiction", "Jurisdiction (voucher type)", "text"),
            ("Doc.IRN", "e-Invoice IRN", "text"), ("Doc.AckNo", "e-Invoice Ack no.", "text"),
            ("Doc.AckDate", "e-Invoice Ack date", "date"), ("Doc.EInvoiceQr", "e-Invoice QR data", "text"),
            ("Doc.Cashier", "Cashier", "text"), ("Doc.VehicleNo", "Vehicle no.", "text"),
            ("Doc.Transporter", "Transporter", "text"), ("Doc.TransportDocNo", "LR / transport doc no.", "text"),
            ("Doc.TransportDocDate", "Transport doc date", "date"),
            ("Doc.DistanceKm", "Distance (km)", "number"), ("Doc.DispatchFrom", "Dispatch from", "text"),
            ("Doc.Salesman", "Salesman", "text"), ("Doc.Route", "Route", "text"),
            ("Doc.DueDate", "Due date (date + credit days)", "date"),
        }) Add(key, label, "Document", "document", type);

        foreach (var (key, label) in new[]
        {
            ("Party.Name", "Party name"), ("Party.Address", "Party address"), ("Party.State", "Party state"),
            ("Party.PinCode", "Party PIN code"), ("Party.Phone", "Party phone"), ("Party.GSTIN", "Party GSTIN"),
            // the shipping address (goods consignee)
            ("ShipTo.Name", "Ship to - name"), ("ShipTo.Address", "Ship to - address"),
            ("ShipTo.State", "Ship to - state"), ("ShipTo.PinCode", "Ship to - PIN"),
            ("ShipTo.Phone", "Ship to - phone"), ("ShipTo.GSTIN", "Ship to - GSTIN"),
            ("Party.Email", "Party e-mail"), ("Party.PAN", "Party PAN"),
            ("Party.ContactPerson", "Party contact person"),
            ("Party.PreviousBalanceDrCr", "Previous balance Dr / Cr"),
            ("Party.CurrentBalanceDrCr", "Current balance Dr / Cr"),
            ("Party.ThisVoucherDrCr", "This bill / receipt Dr / Cr"),
        }) Add(key, label, "Party", "document", "text");

        // Numeric party fields get a "0" format; money fields keep the default from DefaultFormat.
        foreach (var (key, label, type) in new[]
        {
            ("Party.CreditDays", "Party credit days", "number"), ("Party.CreditLimit", "Party credit limit", "money"),
            ("Party.PreviousBalance", "Previous balance (before this bill)", "money"),
            ("Party.CurrentBalance", "Current balance (with this bill)", "money"),
            ("Party.ThisVoucher", "This bill / receipt (its effect on the balance)", "money"),
        }) Add(key, label, "Party", "document", type, type == "number" ? "0" : null);

        foreach (var (key, label, type) in new[]
        {
            ("Total.Qty", "Total quantity", "qty"), ("Total.Items", "Number of items", "number"),
            ("Total.Gross", "Gross value (qty x rate)", "money"),
            ("Total.ItemDiscount", "Item discount", "money"),
            ("Total.BillDiscount", "Bill discount", "money"),
            ("Total.Discount", "Total discount", "money"),
            ("Total.Taxable", "Taxable value", "money"),
            ("Total.CGST", "CGST", "money"), ("Total.SGST", "SGST", "money"),
            ("Total.IGST", "IGST", "money"), ("Total.Cess", "Cess", "money"),
            ("Total.Tax", "Total tax", "money"), ("Total.TdsTcs", "TDS / TCS", "money"),
            ("Total.Charges", "Other charges", "money"),
            ("Total.MrpValue", "MRP value", "money"),
            ("Total.Saving", "You saved (MRP and discounts)", "money"),
            ("Total.RoundOff", "Round off", "money"), ("Total.Grand", "Grand total", "money"),
            ("Total.InWords", "Amount in words", "text"),
            ("Total.Debit", "Total debit", "money"), ("Total.Credit", "Total credit", "money"),
        }) Add(key, label, "Totals", "document", type);

        // Item columns.
        foreach (var (key, label, type) in new[]
        {
            ("Item.SNo", "S.No.", "number"), ("Item.Name", "Item name", "text"),
            ("Item.Description", "Item description", "text"),
            ("Item.Code", "Item code", "text"), ("Item.Barcode", "Barcode", "text"),
            ("Item.Group", "Item group", "text"), ("Item.Alias", "Item alias", "text"),
            ("Item.Category", "Item category", "text"),
            ("Item.IsFree", "Free (blank otherwise)", "text"),
            ("Item.HSN", "HSN / SAC", "text"), ("Item.Unit", "Unit", "text"),
            ("Item.Qty", "Quantity", "qty"), ("Item.Rate", "Rate", "money"),
            ("Item.Gross", "Gross (qty x rate)", "money"),
            ("Item.DiscountPercent", "Discount %", "percent"),
            ("Item.Discount", "Discount", "money"),
            ("Item.NetRate", "Rate after discount", "money"),
            ("Item.RateInclTax", "Rate incl. GST", "money"),
            ("Item.Amount", "Amount (taxable)", "money"),
            ("Item.MRP", "MRP", "money"), ("Item.GSTPercent", "GST %", "percent"),
            ("Item.TaxAmount", "GST amount", "money"), ("Item.CGST", "CGST", "money"),
            ("Item.SGST", "SGST", "money"), ("Item.IGST", "IGST", "money"),
            ("Item.AmountWithTax", "Amount incl. GST", "money"),
            ("Item.MrpValue", "MRP x quantity", "money"),
            ("Item.Saving", "Saving on MRP", "money"),
        }) Add(key, label, "Item rows", "items", type, type == "number" ? "0" : null);

        // Ledger columns.
        foreach (var (key, label, type) in new[]
        {
            ("Line.SNo", "S.No.", "number"), ("Line.Ledger", "Ledger", "text"),
            ("Line.Side", "Dr / Cr", "text"), ("Line.Debit", "Debit", "money"),
            ("Line.Credit", "Credit", "money"), ("Line.Amount", "Amount", "money"),
            ("Line.Narration", "Line narration", "text"), ("Line.BillRefs", "Bill references", "text"),
        }) Add(key, label, "Ledger rows", "ledgers", type, type == "number" ? "0" : null);

        foreach (var (key, label, type) in new[]
        {
            ("Hsn.SNo", "S.No.", "number"), ("Hsn.Code", "HSN / SAC", "text"),
            ("Hsn.Rate", "GST %", "percent"), ("Hsn.Taxable", "Taxable value", "money"),
            ("Hsn.CGST", "CGST", "money"), ("Hsn.SGST", "SGST", "money"),
            ("Hsn.IGST", "IGST", "money"), ("Hsn.Tax", "Total tax", "money"),
        }) Add(key, label, "HSN summary rows", "hsn", type, type == "number" ? "0" : null);

        // Rate-wise percents are overridden to "0.00", so 9% prints with two decimals instead of
        // the default "0.##".
        foreach (var (key, label, type) in new[]
        {
            ("TaxRate.SNo", "S.No.", "number"),
            // Rate / CGSTRate / SGSTRate / IGSTRate are percents — one bill can carry both
            // a 5% and an 18% row
            ("TaxRate.Rate", "GST %", "percent"), ("TaxRate.CGSTRate", "CGST %", "percent"),
            ("TaxRate.SGSTRate", "SGST %", "percent"), ("TaxRate.IGSTRate", "IGST %", "percent"),
            ("TaxRate.CessRate", "Cess %", "percent"),
            ("TaxRate.Base", "Base amount (taxable)", "money"),
            ("TaxRate.CGST", "CGST amount", "money"), ("TaxRate.SGST", "SGST amount", "money"),
            ("TaxRate.IGST", "IGST amount", "money"), ("TaxRate.Cess", "Cess amount", "money"),
            ("TaxRate.Tax", "Tax amount", "money"), ("TaxRate.Total", "Base + tax", "money"),
        }) Add(key, label, "Rate-wise tax rows", "taxrates", type,
            type == "number" ? "0" : type == "percent" ? "0.00" : null);

        // receipt / payment data
        foreach (var (key, label) in new[]
        {
            ("Doc.BillRefs", "Bill-wise references in one line (Agst Ref INV-1 3,000.00; ...)"),
            ("Doc.PaidThrough", "Received / paid through (Cash, Bank ...)"),
            ("Doc.CollectedBy", "Collected by (receipts)"),
            ("Doc.EnteredBy", "Entered by"), ("Doc.EnteredAt", "Entered on (date and time)"),
        }) Add(key, label, "Receipt / payment", "document", "text");
        // Bill-wise rows use the "bills" scope; number columns print as whole numbers.
        foreach (var (key, label, type) in new[]
        {
            ("BillRef.SNo", "S.No.", "number"), ("BillRef.Type", "Type (Agst Ref, New Ref, Advance, On Account)", "text"),
            ("BillRef.Number", "Bill number", "text"), ("BillRef.Amount", "Amount", "money"),
            ("BillRef.DueDate", "Due date", "date"), ("BillRef.Ledger", "Party (account)", "text"),
        }) Add(key, label, "Bill-wise rows", "bills", type, type == "number" ? "0" : null);

        // POS-style payment modes — the debit legs of a sales bill.
        foreach (var (key, label, type) in new[]
        {
            ("Tender.SNo", "S.No.", "number"), ("Tender.Mode", "Paid by (Cash, UPI, Card ...)", "text"),
            ("Tender.Ledger", "Account", "text"), ("Tender.Amount", "Amount", "money"),
            ("Tender.Note", "Note (reference, card no. ...)", "text"),
        }) Add(key, label, "Payment (tender) rows", "tenders", type, type == "number" ? "0" : null);

        foreach (var (key, label, type) in new[]
        {
            ("Bill.Tenders", "Paid by (all payments in one line)", "text"),
            ("Bill.CashGiven", "Cash given by the customer", "money"),
            ("Bill.ChangeReturned", "Change returned", "money"),
            ("Bill.UpiPayLink", "UPI pay link (for a QR code - amount filled in)", "text"),
        }) Add(key, label, "Payment", "document", type);

        // Page fields — figures known only at render time.
        fields.Add(new DesignerFieldDto("Page.Number", "Page number", "Page", "page", "number", "1", "0"));
        // Page fields are added directly with a sample of "1" and format "0", because no built
        // document holds them; they are known only at render time.
        fields.Add(new DesignerFieldDto("Page.Count", "Number of pages", "Page", "page", "number", "1", "0"));
        // Print.Date and Print.Time are grouped under Page but read from the document fields that
        // AddPrint writes.
        Add("Print.Date", "Printed on", "Page", "document", "date");
        Add("Print.Time", "Printed at", "Page", "document", "text");
        return fields;
    }

    /// <summary>
    /// Types not listed get no default format (null).
    /// </summary>
    public static string? DefaultFormat(string type) => type switch
    {
        "money" => "IN",
        "qty" => "0.###",
        "percent" => "0.##",
        "date" => "dd-MM-yyyy",
        _ => null,
    };
}

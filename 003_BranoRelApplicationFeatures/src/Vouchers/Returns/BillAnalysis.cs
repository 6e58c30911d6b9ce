namespace BranoRel.Application.Features.Vouchers.Returns;

using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;

/// <summary>
/// A posted bill broken into what it is made of: goods at each item line, taxes, and the
/// everything-else lines (freight, discount, round-off), with how much has already come back.
/// </summary>
internal sealed class BillAnalysis
{
    public required Voucher Invoice { get; init; }
    public required string PartyName { get; init; }
    public required bool PartyIsCustomerAccount { get; init; }
    public required bool PartyIsBillWise { get; init; }
    public required string PartyBillReference { get; init; }
    public required decimal ReturnedAmount { get; init; }
    public required List<ItemShare> Items { get; init; }
    public required List<VoucherLine> Adjustments { get; init; }
    public required List<VoucherLine> Taxes { get; init; }

    /// <summary>What the goods lines add up to.</summary>
    public decimal BaseTotal => Items.Sum(i => i.Line.Amount);

    /// <summary>The tax weights of the item lines added up.</summary>
    public decimal WeightTotal => Items.Sum(i => i.TaxWeight);

    /// <summary>The non-goods lines' net amount, credits positive.</summary>
    public decimal NetBeforeTax => Adjustments.Sum(l => l.Side == BalanceType.Credit ? l.Amount : -l.Amount);

    /// <summary>The tax lines' net amount, credits positive.</summary>
    public decimal TaxTotal => Taxes.Sum(l => l.Side == BalanceType.Credit ? l.Amount : -l.Amount);

    /// <summary>What was billed: the bill's debit lines added up.</summary>
    public decimal BillAmount => Invoice.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);

    /// <summary>One line's per-unit share of the non-goods and tax lines.</summary>
    public decimal UnitValue(ItemShare item)
    {
        // A line with no quantity, or a bill with no goods value, gets no share rather than a
        // division by zero.
        if (item.Line.Quantity <= 0 || BaseTotal <= 0) return 0;
        var colShare = item.Line.Amount / BaseTotal;
        // Without any tax weight, tax follows the goods share; e.g. amounts 300 of 1000 give 0.3
        // for both parts.
        var taxShare = WeightTotal > 0 ? item.TaxWeight / WeightTotal : colShare;
        // Example: non-goods 50, tax 180, goods share 0.3, tax share 0.25 and quantity 3 give (15
        // + 45) / 3 = 20.0000.
        return Math.Round((NetBeforeTax * colShare + TaxTotal * taxShare) / item.Line.Quantity, 4, MidpointRounding.AwayFromZero);
    }

    /// <remarks>
    /// What the bill says: what was sold and billed, and how much of it has already come back.
    /// </remarks>
    public InvoiceForReturnDto ToDto() => new(
        Invoice.Id, Invoice.VoucherNumber, Invoice.VoucherDate, Invoice.VoucherType?.Name ?? "",
        Invoice.PartyLedgerId, PartyName, PartyIsCustomerAccount, BillAmount, ReturnedAmount,
        Items.Select(i => new ReturnableItemDto(
            i.Line.Id, i.Line.StockItemId, i.Line.StockItem?.Name ?? "", i.Line.StockItem?.Unit?.Symbol,
            i.Line.Quantity, i.Returned, Math.Max(0, i.Line.Quantity - i.Returned),
            i.Line.Rate, i.Line.Amount, i.Line.StockItem?.GstRatePercent, UnitValue(i))).ToList());

    /// <remarks>
    /// Works out, for a return of specific goods, what to take back off this bill: the goods'
    /// share of the non-goods and tax lines, each on the opposite side, and the returned items.
    /// Throws when the goods picked are all gone or lend nothing, or the lines don't belong here.
    /// </remarks>
    public ReturnPlan PlanReturn(IReadOnlyList<SalesReturnLineInput> lines)
    {
        if (BaseTotal <= 0)
            throw new ConflictException("This bill has no goods value to return.");

        var picked = new List<(ItemShare Item, decimal Qty)>();
        foreach (var input in lines)
        {
            // A line id missing from this bill's goods lines is refused, so a stale screen cannot
            // return another bill's goods.
            var item = Items.FirstOrDefault(i => i.Line.Id == input.ItemLineId)
                    ?? throw new ValidationAppException(new Dictionary<string, string[]>
                    {
                        ["Lines"] = ["An item is not on this bill - open the bill again."],
                    });
            var remaining = item.Line.Quantity - item.Returned - picked.Where(p => p.Item.Line.Id == item.Line.Id).Sum(p => p.Qty);
            // The tolerance lets a request that matches the remainder up to rounding still pass;
            // the amount taken is then capped at the remainder.
            if (input.Quantity > remaining + QtyEpsilon)
                throw new ValidationAppException(new Dictionary<string, string[]>
                {
                    ["Lines"] = [remaining > QtyEpsilon
                        ? $"{item.Line.StockItem?.Name}: only {remaining:0.###} can still come back (billed {item.Line.Quantity:0.###}, returned {item.Returned:0.###})."
                        : $"{item.Line.StockItem?.Name}: everything billed has already come back."],
                });
            picked.Add((item, Math.Min(input.Quantity, remaining)));
        }

        // The goods picked, each at its line's amount, as a share of all goods on the bill.
        var goodsCredit = picked.Sum(p => p.Item.Line.Amount * p.Qty / p.Item.Line.Quantity);
        // Example: 2 of 4 units on a 400 line, on a bill with 1000 of goods, give 200 and a ratio
        // of 0.2.
        var ratio = goodsCredit / BaseTotal;

        // Taxes are sized by the goods' share of the tax weight; without any weight the goods share is used.
        var weightRatio = WeightTotal > 0 ? picked.Sum(p => p.Item.TaxWeight * p.Qty / p.Item.Line.Quantity) / WeightTotal : ratio;
        var ledgerLines = new List<VoucherLineInput>();
        // The bill's lines per ledger and side, sized by the given share and flipped onto the other side.
        void AddScaled(IEnumerable<VoucherLine> source, decimal ratio, string note)
        {
            // Lines on the same ledger and side are merged first, so each ledger gets one reversal
            // line, rounded once to cents.
            foreach (var g in source.GroupBy(l => new { l.LedgerId, l.Side }))
            {
                var share = Math.Round(g.Sum(l => l.Amount) * ratio, 2, MidpointRounding.AwayFromZero);
                // A share that rounds to zero or less is left out instead of posting an empty
                // line.
                if (share <= 0) continue;
                var side = g.Key.Side == BalanceType.Debit ? BalanceType.Credit : BalanceType.Debit;
                ledgerLines.Add(new VoucherLineInput(g.Key.LedgerId, side, share, note));
            }
        }

        AddScaled(Adjustments, ratio, "Returned from bill " + Invoice.VoucherNumber);
        AddScaled(Taxes, weightRatio, "Tax on goods returned from bill " + Invoice.VoucherNumber);

        // The net of the reversal lines: debits less credits.
        var creditBack = ledgerLines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount)
                       - ledgerLines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);
        // The net is rounded to cents after the per-ledger rounding, so it can differ by a cent
        // from the exact share of the bill.
        creditBack = Math.Round(creditBack, 2, MidpointRounding.AwayFromZero);
        // Only a positive net comes back to the party; a zero or negative result stops the return.
        if (creditBack <= 0)
            throw new ConflictException("The goods picked have no value to return on this bill.");

        // Item amounts are scaled by the non-goods net against the goods value when it lies between zero and that value.
        var netRatio = NetBeforeTax > 0 && NetBeforeTax < BaseTotal ? NetBeforeTax / BaseTotal : 1m;

        var returnItems = picked
            .Select(p => new VoucherItemLineInput(p.Item.Line.StockItemId, p.Qty, p.Item.Line.Rate,
                Math.Round(p.Item.Line.Amount * p.Qty / p.Item.Line.Quantity * netRatio, 2, MidpointRounding.AwayFromZero),
                "Returned from bill " + Invoice.VoucherNumber, IsInward: true))
            .ToList();

        // The plan carries the reversal lines, the returned items that put stock back, and the net
        // credit.
        return new ReturnPlan(ledgerLines, returnItems, creditBack);
    }

    /// <summary>Tolerance for comparing quantities.</summary>
    private const decimal QtyEpsilon = 0.0001m;
}

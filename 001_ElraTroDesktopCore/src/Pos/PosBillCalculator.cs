
namespace ElraTro.Desktop.Core.Pos;

/// <summary>The computed result for one bill line.</summary>
public record PosLineResult(decimal Gross, decimal Taxable, decimal Tax, decimal Total)
{
    /// <summary>Effective rate of this line: the taxable amount per unit.</summary>
    public decimal EffectiveRate(decimal quantity) => quantity == 0 ? 0 : Math.Round(Taxable / quantity, 4, MidpointRounding.AwayFromZero);
}

/// <summary>The computed result for a whole bill.</summary>
public record PosBillTotals(
    IReadOnlyList<PosLineResult> Lines,
    decimal Gross,
    decimal Discount,
    decimal Taxable,
    decimal Tax,
    decimal GrandTotal,
    decimal NetPayable,
    decimal RoundOff);

/// <summary>One row of how a bill is settled — the part the user chooses.</summary>
public record PosTender(string Mode, Guid LedgerId, decimal Amount, string? Narration);

/// <summary>One leg of the voucher that gets posted: a Dr or Cr against a ledger.</summary>
public record PosPostingLine(Guid LedgerId, bool IsDebit, decimal Amount, string? Narration);

/// <summary>
/// Per-line totals and rate calculation, and how a bill becomes a voucher.
///
/// Money maths stays exact (decimal) and rounds to 2 places (away from zero) at each step.
/// </summary>
public static class PosBillCalculator
{
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Per-line totals, with an optional bill-level discount spread across the lines.</summary>
    public static PosBillTotals Calculate(IEnumerable<PosLineInput> lines, decimal billDiscountPercent)
    {
        // Out-of-range percentages are clamped to 0–100 instead of rejected.
        billDiscountPercent = Math.Clamp(billDiscountPercent, 0, 100);
        var results = new List<PosLineResult>();

        foreach (var line in lines)
        {
            var gross = R2(line.Quantity * line.Rate);
            var discountPercent = Math.Clamp(line.DiscountPercent, 0, 100);
            // A positive DiscountValue overrides DiscountPercent and is floored so the line never
            // goes below zero. The bill discount applies after the line discount, e.g. gross 200,
            // 10% line and 5% bill gives 200 × 0.9 × 0.95 = 171.00.
            var taxable = R2(
                (line.DiscountValue > 0
                    ? Math.Max(0, gross - R2(line.DiscountValue))
                    : gross * (1 - discountPercent / 100)) * (1 - billDiscountPercent / 100));
            // Negative tax rates count as zero. Tax is computed on the line's rounded taxable
            // amount.
            var tax = R2(taxable * Math.Max(0, line.TaxPercent) / 100);
            results.Add(new PosLineResult(gross, taxable, tax, taxable + tax));
        }

        // Bill totals are sums of the per-line rounded values, so they match the line results
        // exactly.
        var linesGross = results.Sum(r => r.Gross);
        var linesTaxable = results.Sum(r => r.Taxable);
        var linesTax = results.Sum(r => r.Tax);
        var grand = linesTaxable + linesTax;
        // Rounds the bill to whole rupees with halves going up, e.g. 100.50 becomes 101 with
        // RoundOff 0.50, and 100.49 becomes 100 with RoundOff -0.49.
        var rounded = Math.Round(grand, 0, MidpointRounding.AwayFromZero);

        return new PosBillTotals(
            results,
            Gross: linesGross,
            Discount: linesGross - linesTaxable,
            Taxable: linesTaxable,
            Tax: linesTax,
            GrandTotal: grand,
            NetPayable: rounded,
            RoundOff: rounded - grand);
    }

    /// <summary>
    /// Turn a bill plus how it is settled into the voucher's debit and credit lines.
    ///
    /// GST is posted to one output tax head; leave it empty and the tax is credited to sales.
    /// </summary>
    public static IReadOnlyList<PosPostingLine> BuildPosting(
        PosBillTotals totals,
        IReadOnlyList<PosTender> tenders,
        Guid salesLedgerId,
        Guid? taxLedgerId,
        Guid? roundOffLedgerId)
        => BuildPostingSplit(
            totals,
            tenders,
            salesLedgerId,
            taxLedgerId is { } id && id != Guid.Empty
                ? new[] { (id, "Output GST") }
                : Array.Empty<(Guid, string)>(),
            roundOffLedgerId);

    /// <summary>
    /// Turn a bill plus how it is settled into the voucher's debit and credit lines, with
    /// the output tax split across one credit leg per tax head (CGST/SGST/IGST...). A bill
    /// with no tax heads configured credits the whole tax to sales.
    /// </summary>
    public static IReadOnlyList<PosPostingLine> BuildPostingSplit(
        PosBillTotals totals,
        IReadOnlyList<PosTender> tenders,
        Guid salesLedgerId,
        IReadOnlyList<(Guid LedgerId, string Label)> taxLedgers,
        Guid? roundOffLedgerId)
    {
        // An empty bill cannot form a voucher.
        if (totals.Lines.Count == 0)
        {
            throw new InvalidOperationException("The bill has no items.");
        }
        if (salesLedgerId == Guid.Empty)
        {
            throw new InvalidOperationException("Choose the Sales ledger in Counter settings.");
        }

        // Tenders with zero or negative amounts are dropped before any checks or posting.
        var paid = tenders.Where(t => t.Amount > 0).ToList();
        if (paid.Any(t => t.LedgerId == Guid.Empty))
        {
            throw new InvalidOperationException(
                $"Choose the {paid.First(t => t.LedgerId == Guid.Empty).Mode} ledger in Counter settings.");
        }

        var paidTotal = paid.Sum(t => R2(t.Amount));
        // This is an exact comparison against the rounded NetPayable, so tenders must already be
        // in rupees and paise that add up to it.
        if (paidTotal != totals.NetPayable)
        {
            throw new InvalidOperationException(
                $"Payment ₹{paidTotal:N2} does not match the bill ₹{totals.NetPayable:N2}.");
        }

        var posting = new List<PosPostingLine>();

        foreach (var tender in paid)
        {
            posting.Add(new PosPostingLine(tender.LedgerId, IsDebit: true, R2(tender.Amount), tender.Narration));
        }

        var heads = taxLedgers.Where(t => t.LedgerId != Guid.Empty).ToList();
        // A bill with zero tax never splits, even when heads are configured, so no empty tax legs
        // are produced.
        var taxSplit = heads.Count > 0 && totals.Tax > 0;
        var salesCredit = taxSplit ? totals.Taxable : totals.Taxable + totals.Tax;
        if (salesCredit > 0)
        {
            posting.Add(new PosPostingLine(salesLedgerId, IsDebit: false, salesCredit, null));
        }

        if (taxSplit)
        {
            // Split per head; the last head takes the rounding remainder so the legs sum
            // exactly to the tax.
            var share = Math.Round(totals.Tax / heads.Count, 2, MidpointRounding.AwayFromZero);
            var remaining = totals.Tax;
            for (var i = 0; i < heads.Count; i++)
            {
                // The last head takes whatever is left, so the legs always sum to the tax. For
                // example, a tax of 0.05 over two heads gives 0.03 and 0.02.
                var amount = i == heads.Count - 1 ? remaining : share;
                remaining -= amount;
                if (amount > 0)
                {
                    posting.Add(new PosPostingLine(heads[i].LedgerId, IsDebit: false, amount, heads[i].Label));
                }
            }
        }

        if (totals.RoundOff != 0)
        {
            if (roundOffLedgerId is not { } roundOff || roundOff == Guid.Empty)
            {
                throw new InvalidOperationException("A Round Off ledger is needed for this bill.");
            }
            // Tenders total NetPayable while sales and tax total GrandTotal. A positive RoundOff
            // is therefore credited and a negative one debited, which keeps the voucher balanced.
            posting.Add(new PosPostingLine(roundOff, IsDebit: totals.RoundOff < 0, Math.Abs(totals.RoundOff), "Round Off"));
        }

        // A voucher must balance — fail here, before it is returned for posting.
        var debit = posting.Where(l => l.IsDebit).Sum(l => l.Amount);
        var credit = posting.Where(l => !l.IsDebit).Sum(l => l.Amount);
        // This catches any remaining imbalance before the lines are handed out for posting.
        if (debit != credit)
        {
            throw new InvalidOperationException($"Internal error: bill does not balance (Dr {debit:N2} / Cr {credit:N2}).");
        }

        return posting;
    }
}

using BranoRel.Application.Features.Inventory.GstRates;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// What GST was <b>actually billed</b> on an invoice, and how it reconciles with a per-item master rate.
/// <para>
/// A historic invoice was levied at the rate in force <i>then</i>, and the item master may have changed
/// since or may never have been set at all. The master is only trustworthy when it <i>agrees with the
/// invoice</i>; otherwise the tax booked on the invoice is the one that is true.
/// </para>
/// </summary>
public static class GstVoucherRates
{
    /// <summary>
    /// Tolerance, in rupees, allowed when reconciling tax computed from item lines against the voucher's
    /// GST ledger lines.
    /// </summary>
    public const decimal Tolerance = 1.00m;

    /// <summary>
    /// Total <i>booked</i> GST on the voucher: the sum of the amounts on its ledger lines that resolve to a
    /// GST tax head, cess excluded. <see langword="null"/> when there are no such ledger lines.
    /// </summary>
    public static decimal? BookedTax(Voucher voucher)
    {
        var total = 0m;
        var any = false;

        foreach (var l in voucher.Lines)
        {
            // The name is tried first and the alias only when the name resolves to no head.
            var head = GstTaxHead.Of(l.Ledger?.Name) ?? GstTaxHead.Of(l.Ledger?.Alias);
            // Lines with no recognised GST head, and cess lines, are left out of both the sum and
            // the presence flag.
            if (head is null or "CESS")
                continue;

            any = true;
            // Amounts are added with their sign as stored, so the total follows the voucher's own
            // sign convention.
            total += l.Amount;
        }

        // Null means no GST ledger lines exist, which is not the same as GST lines summing to
        // zero.
        return any ? total : null;
    }

    /// <summary>
    /// Resolve the per-line rate the voucher actually bills, reconciled against the item master rates
    /// (keyed by item line Id). Never guesses: when no coherent rate can be derived it returns the master
    /// rates and reports the mismatch, so the report shows it rather than inventing a number.
    /// </summary>
    public static Result For(Voucher voucher)
    {
        // Materialised once because the lines are enumerated several times below.
        var lines = voucher.ItemLines.ToList();
        // Duplicate line Ids make ToDictionary throw. A line with no stock item or rate counts as
        // 0% here.
        var masterRate = lines.ToDictionary(l => l.Id, l => l.StockItem?.GstRatePercent ?? 0m);
        var value = lines.Sum(l => l.Amount);
        var masterTax = lines.Sum(l => l.Amount * masterRate[l.Id] / 100m);
        var booked = BookedTax(voucher);
        // The margin grows with line count because per-line rounding adds up: 10 lines give 1.00,
        // 100 lines give 2.00. The Tolerance constant is not used here.
        var reconMargin = Math.Max(1.00m, lines.Count * 0.02m);

        // No booked tax to check against, or the rates already work out — the master rates are the answer.
        if (booked is null || value <= 0 || Math.Abs(booked.Value - masterTax) <= reconMargin)
            return new Result(masterRate, booked, masterTax, UsedBilledRate: false, Mismatch: 0);

        // The master disagrees with the ledger. If every line shares one master rate, infer the rate the
        // invoice billed from the booked tax: take the nearest positive standard rate and accept it only
        // when it reproduces the booked tax within the margin.
        if (lines.Select(l => masterRate[l.Id]).Distinct().Count() == 1 && booked.Value > 0)
        {
            // Effective rate over the whole invoice. For example, 1,800 booked on 10,000 of value
            // implies 18%.
            var implied = booked.Value * 100m / value;
            // Zero is left out so a nonzero booked tax never resolves to a 0% rate. First() throws
            // if no positive portal rate exists.
            var candidate = StandardGstRates.PortalRates
                .Where(r => r > 0)
                .OrderBy(r => Math.Abs(r - implied))
                .First();

            // The nearest standard rate is accepted only if it reproduces the booked tax. An
            // implied 15.3% picks 12% or 18%, and both fail on 10,000 of value.
            var recomputed = value * candidate / 100m;
            if (Math.Abs(recomputed - booked.Value) <= reconMargin)
                return new Result(
                    lines.ToDictionary(l => l.Id, _ => candidate),
                    booked,
                    masterTax,
                    UsedBilledRate: true,
                    Mismatch: 0);
        }

        // Nothing coherent to derive — fall back to the master rates and report the divergence rather
        // than fabricate a rate.
        return new Result(masterRate, booked, masterTax, UsedBilledRate: false, Mismatch: booked.Value - masterTax);
    }

    /// <summary>
    /// The resolved billed GST.
    /// </summary>
    /// <param name="RateByLine">
    /// Effective rate per item line, keyed by the line's Id. Lines with no entry fall back to the stock
    /// item's GST rate (<see cref="RateOf"/>).
    /// </param>
    /// <param name="BookedTax">The tax the invoice actually recorded; <see langword="null"/> if unknown.</param>
    /// <param name="MasterTax">The tax the master rates imply; diagnostic only.</param>
    /// <param name="UsedBilledRate">True when the rates were inferred from the ledger rather than the master.</param>
    /// <param name="Mismatch">Any residual gap between the booked and master-derived tax.</param>
    public sealed record Result(
        IReadOnlyDictionary<Guid, decimal> RateByLine,
        decimal? BookedTax,
        decimal MasterTax,
        bool UsedBilledRate,
        decimal Mismatch)
    {
        /// <summary>
        /// The rate this specific line was billed at, looked up by the line's Id; falls back to the
        /// stock item's GST rate, or zero when there is none.
        /// </summary>
        public decimal RateOf(VoucherItemLine line)
            => RateByLine.TryGetValue(line.Id, out var r) ? r : line.StockItem?.GstRatePercent ?? 0m;
    }
}

/*
 * Summarises collection receipts per collector for a reporting window, and turns the result into a
 * one-line warning about money not yet handed to the office. Build buckets rows by collector name,
 * totals the in-period receipts, adds all pending money up to the end date, and sorts the buckets.
 * PendingHighlight reads only the pending figures of those DTOs.
 */
using System.Globalization;
using BranoRel.Application.Features.Reports.Dtos;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Groups collection receipts by who took the money (receiver).
/// </summary>
public static class FlashCollections
{
    public sealed record Row(string Collector, DateOnly Date, bool HandedOver, decimal Amount, decimal? HandedOverAmount);

    private static readonly CultureInfo In = CultureInfo.GetCultureInfo("en-IN");

    public static List<FlashCollectorDto> Build(IEnumerable<Row> rows, DateOnly from, DateOnly to)
    {
        // Only the upper bound is applied here, so rows before from stay in each group and older
        // pending money is still counted. Names are grouped with runs of spaces collapsed and case
        // ignored, so 'Shop  Desk' and 'shop desk' share one bucket. A null name becomes an empty
        // key.
        var bucketed = rows
            .Where(r => r.Date <= to)
            .GroupBy(r => string.Join(' ',
                (r.Collector ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)),
                StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Totals use only rows on or after from, while pending spans the whole group. A
                // collector whose rows all predate from and were all handed over still appears,
                // with zero figures.
                var all = g.Where(r => r.Date >= from).ToList();
                var pending = g.Where(r => !r.HandedOver).ToList();
                // The shown name is the first row's raw name, trimmed, keeping its casing and
                // inner spacing.
                var name = g.Key.Length == 0 ? "Not recorded" : g.First().Collector.Trim();

                var totalReceipts = all.Count;
                var totalAmount = R(all.Sum(r => r.Amount));
                // Sums the recorded handed-over amounts, counting a missing one as zero, rather
                // than the receipt amounts.
                var handedOverAmount = R(all.Where(r => r.HandedOver).Sum(r => r.HandedOverAmount ?? 0));

                var pendingReceipts = pending.Count;
                var pendingAmount = R(pending.Sum(r => r.Amount));
                var oldest = pending.Count > 0 ? pending.Min(r => r.Date) : (DateOnly?)null;

                return new FlashCollectorDto(name, totalReceipts, totalAmount, handedOverAmount, pendingReceipts, pendingAmount, oldest);
            })
            .OrderByDescending(c => c.PendingToSubmit)
            .ThenByDescending(c => c.Collected)
            .ThenBy(c => c.Collector, StringComparer.OrdinalIgnoreCase);

        return bucketed.ToList();
    }

    /// <summary>
    /// Rounds to two places with halves going away from zero, so 10.005 becomes 10.01 and -10.005
    /// becomes -10.01.
    /// </summary>
    private static decimal R(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The money waiting on the desk rather than banked: a financial-health signal, not a
    /// data-quality one, so only pending money triggers it.
    /// </summary>
    public static string PendingHighlight(IReadOnlyCollection<FlashCollectorDto> collectors)
    {
        var pending = collectors.Where(c => c.PendingToSubmit > 0).ToList();
        // Returns null, not an empty string, when no collector holds pending money.
        if (pending.Count == 0) return null;

        var pendingTotal = pending.Sum(c => c.PendingToSubmit);
        var pendingReceipts = pending.Sum(c => c.PendingReceipts);

        // Whole rupees with en-IN grouping, so 1234567.4 prints as 12,34,567.
        var message = $"₹{pendingTotal.ToString("#,##0", In)} collected is not yet handed to the office ({pendingReceipts} receipt(s), ";
        message += pending.Count == 1
            ? $"with {pending[0].Collector}"
            : $"{pending.Count} collectors";

        // Min over nullable dates skips collectors that have no date.
        var oldest = pending.Min(c => c.OldestPending);
        return oldest.HasValue ? $"{message}) - oldest from {oldest:dd-MM-yyyy}." : $"{message}).";
    }
}

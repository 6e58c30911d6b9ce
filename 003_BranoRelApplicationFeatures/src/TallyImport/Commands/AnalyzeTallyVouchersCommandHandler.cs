/*
 * Reads an uploaded Tally XML file and, without writing anything, summarises it for the company.
 * It reports voucher counts, the date range, a rough import-time estimate, per-type debit and
 * credit totals and a month-by-month timeline. It also lists the ledger and stock item names that
 * the file uses but the company does not yet have. A parse failure becomes a validation error, and
 * a file with no vouchers returns an all-zero result.
 */
using System.Linq.Expressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Commands;

public class AnalyzeTallyVouchersCommandHandler(IApplicationDbContext db)
    : IRequestHandler<AnalyzeTallyVouchersCommand, TallyVouchersAnalysisDto>
{
    public async Task<TallyVouchersAnalysisDto> Handle(AnalyzeTallyVouchersCommand request, CancellationToken ct)
    {
        IReadOnlyList<ParsedTallyVoucher> parsed;
        try
        {
            // The file stream is disposed as soon as parsing finishes, before any database work
            // starts.
            await using var fs = File.OpenRead(request.FilePath);
            parsed = TallyXmlParser.ParseVouchers(fs);
        }
        catch (Exception ex)
        {
            // Any exception from opening or parsing the file is reported under the "File" key,
            // with the original message appended.
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["File"] = new[] { "Could not parse the uploaded file as Tally XML: " + ex.Message }
            });
        }

        // The early return is needed because Min and Max below throw on an empty sequence, so the
        // dates come back as null.
        if (parsed.Count == 0)
        {
            return new TallyVouchersAnalysisDto(
                0, null, null, 0, Array.Empty<TallyVoucherCategorySummaryDto>(),
                0, 0, 0, 0, Array.Empty<string>(),
                0, Array.Empty<string>(),
                Array.Empty<TallyMonthlyTimelineDto>());
        }

        var totalVouchers = parsed.Count;
        var earliestDate = parsed.Min(v => v.VoucherDate);
        var latestDate = parsed.Max(v => v.VoucherDate);
        // The estimate is one second per 65 vouchers, rounded up, with a floor of 2. For example,
        // 200 vouchers gives 3.08, which becomes 4, and 100 vouchers gives 2.
        var estimatedSeconds = Math.Max(2, (int)Math.Ceiling(totalVouchers / 65.0));

        // Names are lowercased inside the query, so the lookups below can match file names
        // case-insensitively after lowercasing them too.
        var existingLedgerNames = (await db.Ledgers
            .Where(l => l.CompanyId == request.CompanyId)
            .Select(l => l.Name.ToLower())
            .ToListAsync(ct))
            .ToHashSet();

        var existingItemNames = (await db.StockItems
            .Where(s => s.CompanyId == request.CompanyId)
            .Select(s => s.Name.ToLower())
            .ToListAsync(ct))
            .ToHashSet();

        // These sets ignore case and keep the first casing seen, so "Cash" and "CASH " count as
        // one name.
        var seenLedgerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenCustomerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenItemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var voucher in parsed)
        {
            if (!string.IsNullOrWhiteSpace(voucher.PartyLedgerName))
                seenCustomerNames.Add(voucher.PartyLedgerName.Trim());
            foreach (var entry in voucher.LedgerEntries)
            {
                if (!string.IsNullOrWhiteSpace(entry.LedgerName))
                    seenLedgerNames.Add(entry.LedgerName.Trim());
            }
            foreach (var inv in voucher.InventoryEntries)
            {
                if (!string.IsNullOrWhiteSpace(inv.StockItemName))
                    seenItemNames.Add(inv.StockItemName.Trim());
            }
        }

        // A seen name counts as missing when its lowercased form has no match among the company's
        // existing names. The result is sorted for display.
        var missingLedgers = seenLedgerNames
            .Where(n => !existingLedgerNames.Contains(n.ToLowerInvariant()))
            .OrderBy(n => n)
            .ToList();
        var missingItems = seenItemNames
            .Where(n => !existingItemNames.Contains(n.ToLowerInvariant()))
            .OrderBy(n => n)
            .ToList();

        // Trimmed type names become group keys, with blank types grouped as "General Voucher".
        // Totals are rounded to two places away from zero, and the busiest types come first.
        var categories = parsed
            .GroupBy(v => string.IsNullOrWhiteSpace(v.VoucherTypeName) ? "General Voucher" : v.VoucherTypeName.Trim())
            .Select(g =>
            {
                var count = g.Count();
                var earliest = g.Min(v => v.VoucherDate);
                var latest = g.Max(v => v.VoucherDate);
                decimal debitTotal = 0m, creditTotal = 0m;
                foreach (var v in g)
                {
                    foreach (var e in v.LedgerEntries)
                    {
                        if (e.IsDebit) debitTotal += e.Amount;
                        else creditTotal += e.Amount;
                    }
                }
                return new TallyVoucherCategorySummaryDto(
                    g.Key, count,
                    Math.Round(debitTotal, 2, MidpointRounding.AwayFromZero),
                    Math.Round(creditTotal, 2, MidpointRounding.AwayFromZero),
                    earliest, latest);
            })
            .OrderByDescending(c => c.Count)
            .ToList();

        // The month is zero-padded, so ordering by the string key is chronological: "2024-09"
        // sorts before "2024-10".
        var timeline = parsed
            .GroupBy(v => $"{v.VoucherDate.Year}-{v.VoucherDate.Month:D2}")
            .Select(g =>
            {
                decimal totalInflow = 0m;
                foreach (var v in g)
                {
                    // Each voucher contributes the larger of its debit and credit sums, so a
                    // balanced voucher with 100 debit and 100 credit adds 100, not 200.
                    decimal vInflow = Math.Max(
                        v.LedgerEntries.Where(l => l.IsDebit).Sum(l => l.Amount),
                        v.LedgerEntries.Where(l => !l.IsDebit).Sum(l => l.Amount));
                    totalInflow += vInflow;
                }
                return new TallyMonthlyTimelineDto(
                    g.Key,
                    g.Count(),
                    Math.Round(totalInflow, 2, MidpointRounding.AwayFromZero));
            })
            .OrderBy(m => m.YearMonth)
            .ToList();

        // The customer count comes from party ledger names only, tracked separately from the
        // ledger-entry names.
        return new TallyVouchersAnalysisDto(
            totalVouchers, earliestDate, latestDate, estimatedSeconds, categories,
            seenCustomerNames.Count, seenLedgerNames.Count, seenItemNames.Count,
            missingLedgers.Count, missingLedgers,
            missingItems.Count, missingItems,
            timeline);
    }
}

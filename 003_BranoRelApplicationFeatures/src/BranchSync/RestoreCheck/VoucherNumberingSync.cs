using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>
/// Advances auto-numbered voucher types' counters to the highest register number a restore brought in. The counter is
/// otherwise a local consequence of saving a voucher, so without this the first post-restore voucher could mint a
/// number that collides with a historical one.
///
/// The highest is recovered through the prefix + counter + suffix mapping the counter itself is built with, so an
/// arbitrary number never registers; MANUAL-numbered types are untouched.
/// </summary>
public static class VoucherNumberingSync
{
    public static async Task<int> AdvanceCountersAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // Only the current financial year counts for types that reset yearly; an older year's high
        // number must not push this year's counter.
        var currentFyStart = FinancialYearHelper.GetCurrentFinancialYearStart(BusinessClock.Today);
        var types = await db.VoucherTypes.Where(t => t.CompanyId == companyId && t.NumberingMethod == VoucherNumberingMethod.Automatic).ToListAsync(ct);
        var moved = 0;
        foreach (var type in types)
        {
            // Query filters are ignored so every restored voucher row, including ones those
            // filters would hide, can raise the counter.
            var query = db.Vouchers.IgnoreQueryFilters().AsNoTracking().Where(v => v.CompanyId == companyId && v.VoucherTypeId == type.Id);
            if (type.ResetNumberingEachFinancialYear)
            {
                query = query.Where(v => v.VoucherDate >= currentFyStart);
            }

            var highest = HighestNumber(await query.Select(v => v.VoucherNumber).ToListAsync(ct), type.Prefix, type.Suffix);
            // The counter only ever moves forward; a restore with lower numbers leaves it where it
            // is.
            if (highest > type.CurrentNumber)
            {
                type.AdvanceCurrentNumberTo(highest);
                moved++;
            }
        }

        // Nothing is saved unless a counter moved, and all moved counters are saved together.
        if (moved > 0)
        {
            await db.SaveChangesAsync(ct);
        }

        return moved;
    }

    /// <summary>Highest integer among the numbers that carry the configured decoration; entries without it are ignored.</summary>
    public static int HighestNumber(IEnumerable<string?> numbers, string? prefix, string? suffix)
    {
        prefix ??= string.Empty;
        suffix ??= string.Empty;
        // Starting at zero means an empty list or one with no matching numbers returns 0, which
        // never advances a counter.
        var highest = 0;
        foreach (var raw in numbers)
        {
            var n = (raw ?? string.Empty).Trim();
            if (prefix.Length > 0)
            {
                if (!n.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                n = n[prefix.Length..];
            }

            if (suffix.Length > 0)
            {
                if (!n.EndsWith(suffix, StringComparison.Ordinal))
                {
                    continue;
                }

                n = n[..^suffix.Length];
            }

            // NumberStyles.None rejects signs, spaces and separators, so "-5" or "1,000" never
            // count; values above int.MaxValue fail the parse and are skipped. With prefix "INV/"
            // and suffix "/A", "INV/0042/A" yields 42.
            if (int.TryParse(n, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v) && v > highest)
            {
                highest = v;
            }
        }

        return highest;
    }
}

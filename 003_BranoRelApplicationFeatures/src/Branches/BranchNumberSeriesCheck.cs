using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Numbering;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Branches;

/// <summary>
/// Guards a branch's number series - checks it is a valid series and does not overlap another
/// branch's, since two overlapping series could issue the same invoice number.
///
/// Companies under one GSTIN are one legal entity numbered as one business, so their branches must also be
/// disjoint from every such branch - otherwise both could issue the same number under that GSTIN. A
/// non-HQ branch's series is also checked against HQ's own numbering.
/// </summary>
internal static class BranchNumberSeriesCheck
{
    public static async Task EnsureValidAndUniqueAsync(
        IApplicationDbContext db, Guid companyId, Guid? branchId, string branchCode, bool isHeadquarters,
        string? prefix, string? suffix, CancellationToken ct, string? branchGstin = null)
    {
        // The shape check runs before any database read. Its message is always filed under
        // NumberPrefix, even when the fault lies in the suffix.
        var shapeError = BranchNumberSeries.Validate(prefix, suffix, isHeadquarters);
        if (shapeError != null)
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["NumberPrefix"] = new[] { shapeError },
            });

        var series = BranchNumberSeries.Normalize(prefix);
        var suffixSeries = BranchNumberSeries.Normalize(suffix);
        // With neither a prefix nor a suffix there is nothing to compare, so the HQ check is
        // skipped too.
        if (series is null && suffixSeries is null) return;   // No series of either kind, nothing can overlap.

        var ownGstin = await db.Companies.AsNoTracking().Where(c => c.Id == companyId).Select(c => c.Gstin).FirstOrDefaultAsync(ct);

        // The requesting company may not have its own GSTIN yet - the one being entered is what matters then.
        var gstin = Gstin(branchGstin) ?? Gstin(ownGstin);

        // Companies outside the requester's own fold - only they need reading. Comparing their GSTIN strings
        // in memory beats joining Companies in the query.
        var companyGstins = gstin is null
            ? new Dictionary<Guid, string?>()
            : await db.Companies.AsNoTracking().Where(c => c.Id != companyId).ToDictionaryAsync(c => c.Id, c => c.Gstin, ct);
        // GSTINs are compared after trimming and upper-casing, so " 27abc " matches "27ABC".
        var otherCompanyIds = companyGstins.Where(c => Gstin(c.Value) == gstin).Select(c => c.Key).ToList();

        // Only branches of this company, of a company with the same GSTIN, or carrying a GSTIN of their own
        // are loaded; the GSTIN match itself is finished in memory.
        var clash = (await db.Branches.AsNoTracking().IgnoreQueryFilters()
                .Where(b => !b.IsHeadquarters && (branchId == null || b.Id != branchId.Value)
                            && (b.CompanyId == companyId || otherCompanyIds.Contains(b.CompanyId)
                                || (gstin != null && b.Gstin != null)))
                .ToListAsync(ct))
            .FirstOrDefault(b => (b.CompanyId == companyId
                                  || (gstin != null
                                      && (Gstin(b.Gstin) ?? Gstin(companyGstins.GetValueOrDefault(b.CompanyId))) == gstin))
                                 && BranchSeriesRules.Overlap(series, suffixSeries,
                                     b.EffectiveNumberSeries.Prefix, b.EffectiveNumberSeries.Suffix));

        if (clash != null)
        {
            var (existingPrefix, existingSuffix) = clash.EffectiveNumberSeries;
            var otherCompany = clash.CompanyId == companyId ? "" : " (another company with the same GSTIN)";
            throw new ConflictException(
                $"The number series {series}…{suffixSeries} overlaps the series " +
                $"{BranchSeriesRules.Show(existingPrefix, existingSuffix)} of branch {clash.BranchCode} - " +
                $"{clash.BranchName}{otherCompany}: both could issue the same invoice number (GST). " +
                "Every branch needs a series that does not start with another branch's.");
        }

        // A non-HQ series must also stay clear of HQ's own numbering. An HQ series is checked only
        // against other branches.
        if (!isHeadquarters)
            await BranchSeriesRules.EnsureSeriesFreeOfHqTypesAsync(db, companyId, series, suffixSeries, ct);
    }

    /// <summary>
    /// A blank GSTIN counts as none, so an empty string never matches another empty string.
    /// </summary>
    private static string? Gstin(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
}

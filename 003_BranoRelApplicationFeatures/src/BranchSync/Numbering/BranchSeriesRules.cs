using System.Text.RegularExpressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Numbering;

/// <summary>
/// One branch's claim to a number series: the prefix / suffix of the voucher
/// numbers that branch — and only that branch — may issue, taken from the
/// branch's effective number series and normalized.
/// </summary>
public sealed record BranchSeriesInfo(
    Guid BranchId,
    Guid CompanyId,
    string BranchCode,
    string BranchName,
    string? Prefix,
    string? Suffix);

/// <summary>
/// The "no HQ number may collide with a branch series" rules, and each branch's
/// own series read back out of the server's branch registry.
/// </summary>
public static class BranchSeriesRules
{
    /// <summary>Every branch's claim, loaded fresh from the registry.</summary>
    public static async Task<List<BranchSeriesInfo>> BranchSeriesAsync(
        IApplicationDbContext db, Guid companyId, Guid? exceptBranchId, CancellationToken ct)
    {
        // On a branch's own server the rules do not apply, so no series is reported there.
        if (await IsBranchDatabaseAsync(db, companyId, ct))
            return [];

        // IgnoreQueryFilters so every branch of the company is seen regardless of any ambient
        // filter; HQ itself never claims a series, and exceptBranchId lets a branch being edited
        // skip its own claim.
        var branches = await db.Branches.IgnoreQueryFilters().AsNoTracking()
            .Where(b => b.CompanyId == companyId && !b.IsHeadquarters
                        && (exceptBranchId == null || b.Id != exceptBranchId.Value))
            .ToListAsync(ct);

        // A branch with neither prefix nor suffix claims no numbers, so it is dropped rather than
        // matching everything.
        return branches.Select(Info).Where(i => i.Prefix != null || i.Suffix != null).ToList();
    }

    /// <summary>
    /// Whether <b>this</b> server is a branch's local instance rather than HQ.
    /// The signal is an active sync identity row for the company.
    /// </summary>
    public static Task<bool> IsBranchDatabaseAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct) =>
        db.BranchSyncIdentities.AsNoTracking().AnyAsync(i => i.CompanyId == companyId && i.IsActive, ct);

    /// <summary>
    /// Whether two prefix / suffix series can produce the same number: each side
    /// must have at least one affix, and where both have a prefix (or a suffix)
    /// one must start (or end) with the other, case-insensitively.
    /// </summary>
    public static bool Overlap(string? prefixA, string? suffixA, string? prefixB, string? suffixB)
    {
        // Normalize first so blank or padded affixes compare the same way as the stored branch
        // claims.
        prefixA = BranchNumberSeries.Normalize(prefixA);
        suffixA = BranchNumberSeries.Normalize(suffixA);
        prefixB = BranchNumberSeries.Normalize(prefixB);
        suffixB = BranchNumberSeries.Normalize(suffixB);
        // A side with no affix at all is treated as no series, never as overlapping everything.
        if (prefixA is null && suffixA is null || prefixB is null && suffixB is null) return false;
        // Prefixes overlap when one extends the other: "HQ" and "HQ-B" can both produce "HQ-B7".
        var prefixOk = prefixA is null || prefixB is null
            || prefixA.StartsWith(prefixB, StringComparison.OrdinalIgnoreCase)
            || prefixB.StartsWith(prefixA, StringComparison.OrdinalIgnoreCase);
        // Suffixes are compared from the end, mirroring the prefix rule: "/A" and "B/A" overlap.
        var suffixOk = suffixA is null || suffixB is null
            || suffixA.EndsWith(suffixB, StringComparison.OrdinalIgnoreCase)
            || suffixB.EndsWith(suffixA, StringComparison.OrdinalIgnoreCase);
        return prefixOk && suffixOk;
    }

    /// <summary>
    /// Whether HQ's voucher-type affix itself produces numbers inside a branch
    /// series — checked against the branch's <b>full</b> series affix, since a
    /// number belongs to the series only when it carries the entire branch
    /// prefix / suffix. A type bare enough that none of its numbers fall inside
    /// the series is left alone.
    /// </summary>
    public static bool TypeProducesSeries(string? typePrefix, string? typeSuffix, string? seriesPrefix, string? seriesSuffix)
    {
        // Evaluated on samples of the type's own numbers (prefix + digits + suffix), the digits
        // taken from those the series asks for right after the type prefix / before the type suffix.
        var tp = typePrefix?.Trim() ?? string.Empty;
        var ts = typeSuffix?.Trim() ?? string.Empty;
        var sp = BranchNumberSeries.Normalize(seriesPrefix) ?? string.Empty;
        var ss = BranchNumberSeries.Normalize(seriesSuffix) ?? string.Empty;
        var pd = sp.Length > tp.Length && sp.StartsWith(tp, StringComparison.OrdinalIgnoreCase)
            ? new string(sp[tp.Length..].TakeWhile(c => c is >= '0' and <= '9').ToArray()) : string.Empty;
        var sd = ss.Length > ts.Length && ss.EndsWith(ts, StringComparison.OrdinalIgnoreCase)
            ? new string(ss[..^ts.Length].Reverse().TakeWhile(c => c is >= '0' and <= '9').Reverse().ToArray()) : string.Empty;
        var samples = new List<string> { pd + "1" + sd };
        for (var i = 1; i <= pd.Length; i++) samples.Add(pd[..i]);
        for (var i = 1; i <= sd.Length; i++) samples.Add(sd[^i..]);
        // Example: type "BR1-" with series prefix "BR1" gives sample "BR1-1", which carries the
        // series, so it is refused; type "BR" gives "BR1", which does not carry "BR1-".
        return samples.Any(d => BranchNumberSeries.Carries(tp + d + ts, seriesPrefix, seriesSuffix));
    }

    /// <summary>
    /// Whether a stored voucher number looks like one of the voucher type's own
    /// <c>prefix + {numeric} + suffix</c> numbers. Case-insensitive; surrounding
    /// whitespace is ignored.
    /// </summary>
    public static bool LooksGeneratedBy(string? number, string? typePrefix, string? typeSuffix)
    {
        // Affixes are escaped so characters like "." or "/" match literally; a missing affix
        // becomes empty, leaving just digits.
        var shape = "^" + Regex.Escape(typePrefix?.Trim() ?? string.Empty)
            + @"\d+" + Regex.Escape(typeSuffix?.Trim() ?? string.Empty) + "$";
        // The one-second timeout bounds matching on long or unusual input.
        return Regex.IsMatch((number ?? string.Empty).Trim(), shape,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }

    /// <summary>Serve-time check: refuse a manually entered number inside a branch series.</summary>
    public static async Task EnsureHqNumberAllowedAsync(
        IApplicationDbContext db, Guid companyId, string number, CancellationToken ct)
    {
        // Null excludes no branch: the number is tested against every branch's series.
        foreach (var branch in await BranchSeriesAsync(db, companyId, null, ct))
        {
            // A number that carries a branch's full prefix and suffix is one that branch may issue
            // itself.
            if (BranchNumberSeries.Carries(number, branch.Prefix, branch.Suffix))
                throw new ConflictException(
                    $"Voucher number '{number.Trim()}' uses the number series {Show(branch)} of branch {branch.BranchCode}. " +
                    "Numbers in that series are issued only by that branch, so HQ could duplicate one it has not sent yet. " +
                    "Use a number without the branch series.");
        }
    }

    /// <summary>Save-time check: refuse a voucher-type prefix / suffix a branch's series could collide with.</summary>
    public static async Task EnsureTypeAffixesAllowedAsync(
        IApplicationDbContext db, Guid companyId, string? typePrefix, string? typeSuffix, CancellationToken ct)
    {
        // A type with no affix makes bare numbers, which the sample check would test as "1"; it is
        // accepted without loading branches.
        if (string.IsNullOrWhiteSpace(typePrefix) && string.IsNullOrWhiteSpace(typeSuffix)) return;
        // The first branch whose series the type's numbers fall into ends the check with a
        // conflict.
        foreach (var branch in await BranchSeriesAsync(db, companyId, null, ct))
        {
            if (TypeProducesSeries(typePrefix, typeSuffix, branch.Prefix, branch.Suffix))
                throw new ConflictException(
                    $"This prefix / suffix makes numbers in the series {Show(branch)} of branch {branch.BranchCode}, " +
                    "so HQ and the branch could issue the same invoice number. Choose a prefix / suffix that does not start with the branch series.");
        }
    }

    /// <summary>
    /// Refuse a branch series that one of HQ's voucher types already produces
    /// numbers in. Skipped on a branch's own server.
    /// </summary>
    public static async Task EnsureSeriesFreeOfHqTypesAsync(
        IApplicationDbContext db, Guid companyId, string prefix, string suffix, CancellationToken ct)
    {
        // On a branch server HQ's voucher types are not the concern, so the check is skipped
        // there.
        if (await IsBranchDatabaseAsync(db, companyId, ct)) return;

        // Every voucher type of the company that has a prefix or suffix.
        var types = await db.VoucherTypes.AsNoTracking()
            .Where(t => t.CompanyId == companyId && (t.Prefix != null || t.Suffix != null))
            .Select(t => new { t.Name, t.Prefix, t.Suffix })
            .ToListAsync(ct);

        // Only the first offending type is reported.
        var hit = types.FirstOrDefault(t => TypeProducesSeries(t.Prefix, t.Suffix, prefix, suffix));
        if (hit != null)
            throw new ConflictException(
                $"HQ's voucher type \"{hit.Name}\" already makes numbers in the series {Show(prefix, suffix)}, so HQ and this branch could issue " +
                "the same invoice number. Choose another series for the branch, or change that voucher type's prefix first.");
    }

    /// <summary>
    /// Builds the claim from the branch's effective series, normalized so later comparisons need no
    /// trimming.
    /// </summary>
    public static BranchSeriesInfo Info(Branch b)
    {
        var (prefix, suffix) = b.EffectiveNumberSeries;
        return new BranchSeriesInfo(
            b.Id, b.CompanyId, b.BranchCode, b.BranchName,
            BranchNumberSeries.Normalize(prefix), BranchNumberSeries.Normalize(suffix));
    }

    /// <summary>
    /// Renders a series as prefix…suffix for messages; a missing side shows as empty.
    /// </summary>
    public static string Show(BranchSeriesInfo b) => Show(b.Prefix, b.Suffix);
    public static string Show(string? prefix, string? suffix) =>
        BranchNumberSeries.Normalize(prefix) + "…" + BranchNumberSeries.Normalize(suffix);
}

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Numbering;

/// <summary>
/// Joins a company's voucher numbers into its branch's shared legal-number series —
/// what lets two branches invoice from one company without ever printing the same number.
///
/// <para>
/// It works by <b>writing the series into the branch's own voucher types</b>: each one's
/// prefix and suffix gets the series folded in (<c>AB/</c> → <c>BR1/AB/</c>), nothing else
/// about it changes. The voucher engine and the printed invoice both read the type's prefix
/// and suffix, so this reaches every number the branch makes from then on — through one
/// mechanism, not a duplicate of it. That is deliberate: there is no second set of counters to
/// drift out of step with the first.
/// </para>
///
/// <para>
/// Three rules it lives by:
/// <list type="number">
///   <item>It never rewrites what it already stamped. The series is matched against what was
///   <em>last applied</em>, not against what is configured now, so a branch operator setting
///   their own prefix can never silently restore the old one.</item>
///   <item>It never renumbers. A voucher's current number is whatever it already is — switching
///   HQ renumbers the next voucher, never one that exists.</item>
///   <item>It is silent for a company that has branch-sync switched on but no branch in use:
///   no identity, no stamping. An unused feature must not change a company's numbering.</item>
/// </list>
/// </para>
///
/// <para>
/// All of this is local. Nothing here calls HQ, and nothing here must — the numbering is the
/// branch's own, and it keeps working with the link down.
/// </para>
/// </summary>
public static class BranchNumbering
{
    /// <summary>The categories a legal number is printed against — the rest are internal.</summary>
    private static readonly VoucherCategory[] StatutoryCategories =
    [
        VoucherCategory.Sales, VoucherCategory.Receipt, VoucherCategory.DeliveryNote
    ];

    /// <summary>The company's branch identity, or null when branch-sync isn't set up.</summary>
    public static Task<BranchSyncIdentity?> IdentityAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct) =>
        db.BranchSyncIdentities.AsNoTracking().FirstOrDefaultAsync(i => i.CompanyId == companyId && i.IsActive, ct);

    /// <summary>
    /// Applies the series HQ handed down to this branch: records it on the identity and stamps
    /// it into the branch's voucher types.
    ///
    /// <para>
    /// Re-applying the same series is a no-op, which is what the hub's config push leans on:
    /// it sends everything on every config version bump, so most pushes change nothing here.
    /// </para>
    /// </summary>
    public static async Task<BranchNumberingResult> ApplyAsync(
        IApplicationDbContext db, Guid companyId, string? prefix, string? suffix, CancellationToken ct)
    {
        var identity = await db.BranchSyncIdentities
            .FirstOrDefaultAsync(i => i.CompanyId == companyId && i.IsActive, ct);
        // A false result with zero changes and no warnings means branch-sync is not active for
        // this company.
        if (identity is null) return new(false, null, null, 0, Array.Empty<string>());

        // No series at all (HQ never turned this on) → nothing to do, and nothing to undo
        // either: a company that never opted in must keep its own numbering untouched.
        if (BranchNumberSeries.Normalize(prefix) is null && BranchNumberSeries.Normalize(suffix) is null)
            return new(true, identity.NumberPrefix, identity.NumberSuffix, 0, Array.Empty<string>());

        // Anything that would make numbers unusable is refused rather than half-applied — the
        // branch would otherwise be left with a broken prefix and no way back.
        var reason = BranchNumberSeries.Validate(prefix, suffix, false);
        // Nothing has been written yet at this point, so refusing here leaves both the identity
        // and the types as they were.
        if (reason is not null)
            return new(true, identity.NumberPrefix, identity.NumberSuffix, 0,
                new[] { $"HQ sent an unusable number series: {reason}" });

        // The order matters: the new series is set first so the types are stamped with it, then it
        // is recorded as applied, and one save commits both. Marking it applied before stamping
        // would make the old stamp impossible to find and strip.
        identity.SetNumberSeries(prefix, suffix);
        var changed = await StampTypesAsync(db, identity, ct);
        // Once this is saved, a later apply or reapply matches the types against this series.
        identity.MarkNumberSeriesApplied();
        await db.SaveChangesAsync(ct);

        return new(true, identity.NumberPrefix, identity.NumberSuffix, changed,
            await WarningsAsync(db, identity, ct));
    }

    /// <summary>
    /// Re-stamps after a data restore.
    ///
    /// <para>
    /// A backup file carries the <em>HQ</em> chain position and <em>HQ's</em> counters — the
    /// identity it travels with is deliberately not restored (re-keying one branch would strand
    /// every other). But a backup also carries the <em>voucher types</em> of its own era, so a
    /// restore lands the branch with prefixes and numbers from whenever that file was taken,
    /// while the identity still says the at-home numbering is in force. This is what puts that
    /// right.
    /// </para>
    ///
    /// <para>
    /// Deliberately only the voucher types: the chain, the queued events, the conflicts and
    /// HQ's own counters are all restored from the file, and overwriting them here would leave
    /// the branch believing something about the chain that the file does not contain.
    /// </para>
    /// </summary>
    public static async Task<int> ReapplyAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var identity = await db.BranchSyncIdentities
            .FirstOrDefaultAsync(i => i.CompanyId == companyId && i.IsActive, ct);
        // Without an active identity or a recorded series there is nothing to re-stamp, so a
        // company that never opted in is left as it is.
        if (identity is null || !identity.HasNumberSeries) return 0;

        var changed = await StampTypesAsync(db, identity, ct);
        identity.MarkNumberSeriesApplied();
        // The identity was just marked as applied, so there can be a change to save even when no
        // type was restamped; this avoids a save when nothing at all moved.
        if (changed > 0 || db.ChangeTracker.HasChanges())
            await db.SaveChangesAsync(ct);
        return changed;
    }

    /// <summary>
    /// A legal number the branch typed itself — stamped so the two kinds of number agree. Left
    /// alone for a company without a series, so the 99% case is a pass-through, not a rewrite.
    /// </summary>
    public static async Task<string> StampManualNumberAsync(
        IApplicationDbContext db, Guid companyId, string number, CancellationToken ct)
    {
        var identity = await IdentityAsync(db, companyId, ct);
        // With no series the manually typed number is only trimmed; how it is trimmed when a
        // series exists is left to BranchNumberSeries.Stamp.
        return identity is null || !identity.HasNumberSeries
            ? number.Trim()
            : BranchNumberSeries.Stamp(number, identity.NumberPrefix, identity.NumberSuffix);
    }

    /// <summary>
    /// Stamps a <em>generated</em> number — the engine's <c>Prefix + Number + Suffix</c>. This
    /// is the whole mechanism: done here, every voucher in the system picks the series up
    /// without a single caller knowing branch-sync exists.
    /// </summary>
    public static async Task<string> StampAsync(
        IApplicationDbContext db, Guid companyId, string number, CancellationToken ct)
    {
        var identity = await IdentityAsync(db, companyId, ct);
        // Unlike the manual path, a generated number with no series comes back exactly as the
        // engine built it, without trimming.
        return identity is null || !identity.HasNumberSeries
            ? number
            : BranchNumberSeries.Stamp(number, identity.NumberPrefix, identity.NumberSuffix);
    }

    /// <summary>
    /// Folds the series into every numbering type, against what was last stamped. Saving is the
    /// caller's — apply and re-apply save once for the whole set rather than per type.
    /// </summary>
    private static async Task<int> StampTypesAsync(
        IApplicationDbContext db, BranchSyncIdentity identity, CancellationToken ct)
    {
        // Every voucher type for the company is loaded and tracked, active or not and of any
        // category, so inactive types are stamped as well.
        var types = await db.VoucherTypes
            .Where(t => t.CompanyId == identity.CompanyId)
            .ToListAsync(ct);

        var changed = 0;
        foreach (var type in types)
        {
            // The type's current prefix and suffix are matched against the series last applied,
            // not the configured one, so a prefix the branch set itself is kept and not
            // overwritten with the old series.
            var (prefix, suffix) = BranchNumberSeries.ApplyToType(
                type.Prefix, type.Suffix,
                identity.NumberPrefix, identity.NumberSuffix,
                identity.AppliedNumberPrefix, identity.AppliedNumberSuffix);

            // Ordinal comparison, so a difference in case alone still counts as a change and is
            // written back.
            if (string.Equals(prefix, type.Prefix, StringComparison.Ordinal)
                && string.Equals(suffix, type.Suffix, StringComparison.Ordinal))
                continue;

            // ConfigureNumbering keeps the counter: this changes how a number is PRINTED, never
            // which number is next.
            type.ConfigureNumbering(type.NumberingMethod, prefix, suffix,
                type.ResetNumberingEachFinancialYear, type.StartingNumber, type.NumberWidth, type.FillWithZero);
            // Counts only the types whose prefix or suffix actually changed; callers read zero as
            // "nothing restamped".
            changed++;
        }
        return changed;
    }

    /// <summary>
    /// Problems with the joined numbers that a save alone does not surface.
    ///
    /// <para>
    /// A number can exceed the GST 16-character cap even though the <em>format</em> is valid:
    /// digits are padded up to 5 minimum, but once the counter passes 99999 the real number is
    /// longer, and only then does the series' prefix/suffix tip it over the cap. Nothing else
    /// checks the fully assembled number, so this one is worth saying out loud.
    /// </para>
    /// </summary>
    private static async Task<IReadOnlyList<string>> WarningsAsync(
        IApplicationDbContext db, BranchSyncIdentity identity, CancellationToken ct)
    {
        // Only active statutory types are checked, because internal categories never print a legal
        // number.
        var rows = await db.VoucherTypes.AsNoTracking()
            .Where(t => t.CompanyId == identity.CompanyId && t.IsActive
                        && StatutoryCategories.Contains(t.Category))
            .Select(t => new { t.Name, t.Prefix, t.Suffix, t.NumberWidth, t.CurrentNumber })
            .ToListAsync(ct);

        var warnings = new List<string>();
        foreach (var t in rows)
        {
            // Digits are the widest of the configured width, the 5-digit minimum and the next
            // counter value; for example width 3 with current 123456 gives max(3, 5, 6) = 6
            // digits.
            var digits = Math.Max(Math.Max(t.NumberWidth, 5), (t.CurrentNumber + 1).ToString().Length);
            // A null prefix or suffix counts as zero length, so a type with neither set reaches 16
            // only once its counter passes sixteen digits.
            var length = (t.Prefix?.Length ?? 0) + digits + (t.Suffix?.Length ?? 0);
            // Strictly greater than 16: a number of exactly 16 characters raises no warning. For
            // example "BR1/AB/" (7) + 6 digits + "/25" (3) = 16 passes, while a seventh digit
            // gives 17 and warns.
            if (length > 16)
                warnings.Add($"'{t.Name}' numbers can reach {length} characters " +
                             $"({t.Prefix}{new string('9', digits)}{t.Suffix}); GST allows 16. " +
                             $"Shorten its prefix / suffix.");
        }

        return warnings;
    }
}

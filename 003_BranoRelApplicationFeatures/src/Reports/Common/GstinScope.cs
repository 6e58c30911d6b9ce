using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Resolves a GSTR-1/3B request's <c>gstin</c> parameter against the company's and its
/// branches' registration records, and carries the outcome everywhere a report needs it.
/// </summary>
/// <remarks>
/// An omitted <c>gstin</c> gives the whole-company return: no vouchers are dropped and the
/// return state stays the company's.
/// </remarks>
public sealed class GstinScope
{
    private GstinScope(string gstin, string state, string stateCode, HashSet<Guid>? branchIds, bool includeUntagged)
    {
        Gstin = gstin;
        State = state;
        StateCode = stateCode;
        BranchIds = branchIds;
        IncludeUntagged = includeUntagged;
    }

    /// <summary>The GSTIN actually used — echoed back so the caller can confirm what it gets.</summary>
    public string Gstin { get; }

    /// <summary>The state the filing GSTIN is registered in.</summary>
    public string State { get; }

    /// <summary>The two-digit GST state code the filing GSTIN is registered in.</summary>
    public string? StateCode { get; }

    /// <summary>
    /// <c>null</c> means "no GSTIN filter" — the whole-company return.
    /// Otherwise the voucher set must be narrowed to these branches.
    /// </summary>
    public HashSet<Guid>? BranchIds { get; }

    /// <summary>
    /// Whether vouchers with no <c>BranchId</c> are included.
    /// </summary>
    /// <remarks>
    /// <c>true</c> when no GSTIN was requested or the requested GSTIN is the company's own.
    /// <c>false</c> when the requested GSTIN is a second registration, in which case an
    /// untagged voucher cannot be attributed to it.
    /// </remarks>
    public bool IncludeUntagged { get; }

    /// <summary>Whether a specific GSTIN was requested and the vouchers are narrowed to branches.</summary>
    public bool IsFiltered => BranchIds != null;

    /// <summary>
    /// GSTINs are matched trimmed and upper-cased; a null or blank GSTIN gives <c>null</c>.
    /// </summary>
    public static string? Normalise(string? gstin)
        => string.IsNullOrWhiteSpace(gstin) ? null : gstin.Trim().ToUpperInvariant();

    /// <summary>
    /// The two-digit GST state code embedded in a GSTIN's leading two digits, or <c>null</c>
    /// when the GSTIN does not start with two digits.
    /// </summary>
    public static string? StateCodeOf(string? gstin)
    {
        if (gstin is { Length: >= 2 } && char.IsDigit(gstin[0]) && char.IsDigit(gstin[1]))
        {
            return gstin[..2];
        }

        return null;
    }

    /// <summary>
    /// Resolves the request's <c>gstin</c> against the company's and its branches' registration records.
    /// </summary>
    /// <remarks>
    /// Branches are read with query filters ignored, so every branch of the company is considered.
    /// </remarks>
    public static async Task<GstinScope> ResolveAsync(
        IApplicationDbContext db, Guid companyId, string? gstin, CancellationToken ct)
    {
        var company = await db.Companies.AsNoTracking()
            .Where(c => c.Id == companyId)
            .FirstOrDefaultAsync(ct);

        var companyGstin = Normalise(company?.Gstin);
        var companyState = company?.State?.Trim();
        // The state name from the company record wins; the GSTIN prefix is the fallback when the
        // name has no known code.
        var companyStateCode = GstStateCodes.TryGetCode(companyState)
            ?? StateCodeOf(companyGstin);

        var chosen = Normalise(gstin);

        // Whole-company return — no GSTIN option was picked.
        if (chosen is null)
        {
            // Echoes the raw company GSTIN rather than the normalised one; a missing company gives
            // an empty GSTIN with untagged vouchers included.
            return new GstinScope(company?.Gstin ?? "", companyState, companyStateCode, null, true);
        }

        // Query filters are ignored here so that branches hidden by them still count towards a
        // registration.
        var branches = await db.Branches.IgnoreQueryFilters().AsNoTracking()
            .Where(b => b.CompanyId == companyId)
            .Select(b => new { b.Id, b.Gstin, b.State })
            .ToListAsync(ct);

        // A branch with no GSTIN of its own is treated as filing under the company's GSTIN, so
        // picking the company GSTIN also picks up those branches.
        var matches = branches.Where(b => (Normalise(b.Gstin) ?? companyGstin) == chosen).ToList();

        // The company's own GSTIN is accepted even when no branch matches; the scope then holds
        // only untagged vouchers.
        if (chosen != companyGstin && matches.Count == 0)
        {
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["Gstin"] = new[] { $"GSTIN {chosen} is not registered for this company or any of its branches." }
            });
        }

        // For example, a GSTIN starting "27" gives state code "27"; a GSTIN whose first two
        // characters are not digits gives null.
        var chosenStateCode = StateCodeOf(chosen);
        // For a second registration the state comes from its code first, then from the first
        // matching branch with a non-blank state.
        var chosenState = chosen == companyGstin
            ? companyState
            : GstStateCodes.TryGetStateName(chosenStateCode)
                ?? matches.Select(b => b.State?.Trim()).FirstOrDefault(s => !string.IsNullOrEmpty(s));

        return new GstinScope(
            chosen,
            chosenState,
            chosenStateCode ?? (chosen == companyGstin ? companyStateCode : null),
            matches.Select(b => b.Id).ToHashSet(),
            // Only a pick that is the company's own GSTIN treats untagged vouchers as in
            // scope; a second registration must not pull in vouchers that cannot be
            // attributed to it.
            chosen == companyGstin);
    }

    /// <summary>
    /// Applies the filter. <c>IsFiltered == false</c> makes this a no-op so every caller can
    /// apply it unconditionally.
    /// </summary>
    public IQueryable<Voucher> Apply(IQueryable<Voucher> vouchers)
    {
        if (BranchIds is null)
        {
            return vouchers;
        }

        // Captured into local variables so the query expression does not capture `this`.
        var branchIds = BranchIds.ToList();
        var includeUntagged = IncludeUntagged;

        // A tagged voucher is kept only if its branch is in the set; an untagged one only when
        // IncludeUntagged is true. An empty branch set with IncludeUntagged false keeps no
        // vouchers.
        return vouchers.Where(v =>
            (v.BranchId == null && includeUntagged)
            || (v.BranchId != null && branchIds.Contains(v.BranchId!.Value)));
    }
}

/// <summary>One entry of the <c>gstin</c> dropdown's option list.</summary>
/// <param name="Gstin">The GSTIN of the option.</param>
/// <param name="Label">Human label for the option — the dropdown's display text.</param>
/// <param name="StateCode">The GST two-digit state code the GSTIN is registered in.</param>
/// <param name="IsCompanyGstin"><c>true</c> for the company's own GSTIN.</param>
public sealed record GstinOptionDto(string Gstin, string Label, string StateCode, bool IsCompanyGstin);

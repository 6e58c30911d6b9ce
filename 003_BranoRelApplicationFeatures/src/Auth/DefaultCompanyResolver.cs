/*
 * Returns the user's stored default company if it passes each check below, else null, so no
 * inaccessible or deleted company is pre-selected.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth;

/// <summary>Picks a company id the portal can pre-select for the signed-in caller.</summary>
public static class DefaultCompanyResolver
{
    public static async Task<Guid?> ResolveForStaffAsync(
        IApplicationDbContext db,
        ApplicationUser user,
        IReadOnlyCollection<Guid> accessibleCompanyIds,
        bool hasAllCompanyAccess,
        CancellationToken cancellationToken)
    {
        // Users tied to a party ledger never get a pre-selection.
        if (user.PartyLedgerId is not null) return null;
        var companyId = user.DefaultCompanyId;
        if (companyId is null) return null;
        if (!hasAllCompanyAccess && !accessibleCompanyIds.Contains(companyId.Value)) return null;
        // Checked last, so the database is queried only when the cheaper in-memory checks pass.
        if (!await db.Companies.AnyAsync(c => c.Id == companyId, cancellationToken)) return null;
        return companyId;
    }
}

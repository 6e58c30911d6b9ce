/*
 * Looks up the company's party-order settings row and returns it tracked, or, if there is none
 * yet, adds a new default row and saves it first.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.PartyPortal;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PartyPortal.Common;

public static class PartyOrderSettingsHelper
{
    /// <summary>
    /// Reads the company's party-order settings, creating the row on first use.
    /// </summary>
    public static async Task<PartyOrderSetting> GetOrCreateAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var setting = await db.PartyOrderSettings
            .FirstOrDefaultAsync(s => s.CompanyId == companyId, ct);
        if (setting is not null)
            return setting;

        var created = new PartyOrderSetting(companyId);
        db.PartyOrderSettings.Add(created);
        // SaveChangesAsync commits every pending change on this context, not only the new row, so
        // any edits the caller has staged are saved here too.
        await db.SaveChangesAsync(ct);
        return created;
    }
}

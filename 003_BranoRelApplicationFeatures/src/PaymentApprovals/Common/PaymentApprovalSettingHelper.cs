using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Payments;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Common;

public static class PaymentApprovalSettingHelper
{
    /// <summary>
    /// Load the company's approval setting, creating a default one on the fly
    /// if none exists yet, so there is always a settings row to read, even on first use.
    /// </summary>
    public static async Task<PaymentApprovalSetting> GetOrCreateAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // The lookup is by company only, so each company is expected to have at most one settings
        // row.
        var existing = await db.PaymentApprovalSettings
            .FirstOrDefaultAsync(s => s.CompanyId == companyId, ct);
        if (existing is not null) return existing;

        // The new row is saved immediately, so a first read also writes to the database. The
        // object that is returned is tracked and already persisted.
        var created = new PaymentApprovalSetting(companyId);
        db.PaymentApprovalSettings.Add(created);
        await db.SaveChangesAsync(ct);
        return created;
    }
}

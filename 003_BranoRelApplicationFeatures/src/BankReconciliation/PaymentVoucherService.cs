using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BankReconciliation;

/// <summary>
/// The voucher type and narration wording used when a reconciled payment is moved from its
/// clearing ledger into the bank.
/// </summary>
internal static class PaymentVoucherService
{
    /// <summary>
    /// The company's Contra type (default first, then the oldest), created as "Contra" with the
    /// prefix "CNT/" when the company has none.
    /// </summary>
    public static async Task<VoucherType> EnsurePaymentVoucherTypeAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var existing = await db.VoucherTypes
            .Where(t => t.CompanyId == companyId && t.Category == VoucherCategory.Contra)
            .OrderByDescending(t => t.IsDefault)
            .ThenBy(t => t.CreatedAtUtc)
            .FirstOrDefaultAsync(ct);
        if (existing is not null) return existing;

        var type = new VoucherType(companyId, "Contra", VoucherCategory.Contra, isSystemDefined: true);
        type.ConfigureNumbering(VoucherNumberingMethod.Automatic, "CNT/", null, true, 1, 4, true);
        db.VoucherTypes.Add(type);
        await db.SaveChangesAsync(ct);
        return type;
    }

    /// <summary>How the money came in, as the narration names it.</summary>
    public static string NarrationChannel(OrderPaymentMethod method) => method switch
    {
        OrderPaymentMethod.Upi => "UPI",
        OrderPaymentMethod.Gateway => "payment gateway",
        _ => method.ToString(),
    };
}

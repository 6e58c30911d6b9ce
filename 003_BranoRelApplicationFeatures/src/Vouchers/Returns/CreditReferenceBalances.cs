using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// Per-reference credit-side balances over one ledger's bill-wise allocations: the money a party
/// has actually put to a reference, shared by every credit-note rule (a reference may not be
/// refunded beyond it, and may not be received into once it is fully refunded).
/// </summary>
public static class CreditReferenceBalances
{
    /// <summary>
    /// Credit-side allocations count positive and debit-side negative, so 500 received less 200
    /// refunded gives 300.
    /// </summary>
    public static async Task<Dictionary<string, decimal>> ForLedgerAsync(
        IApplicationDbContext db, Guid companyId, Guid ledgerId,
        IReadOnlyCollection<string> references, Guid? excludeVoucherId, CancellationToken ct)
    {
        // Order documents are left out because they post no money; excludeVoucherId drops the
        // voucher being edited so its own old lines are not counted against it.
        var allocations = await (
                from a in db.BillAllocations.AsNoTracking()
                join l in db.VoucherLines.AsNoTracking() on a.VoucherLineId equals l.Id
                join v in db.Vouchers.AsNoTracking() on l.VoucherId equals v.Id
                where v.CompanyId == companyId
                      && l.LedgerId == ledgerId
                      && a.RefType == BillRefType.AgainstReference
                      && references.Contains(a.BillReference)
                      && v.VoucherType.Category != VoucherCategory.SalesOrder
                      && v.VoucherType.Category != VoucherCategory.PurchaseOrder
                      && v.VoucherType.Category != VoucherCategory.Quotation
                      && (excludeVoucherId == null || l.VoucherId != excludeVoucherId)
                select new { a.BillReference, a.Amount, l.Side })
            .ToListAsync(ct);

        // A reference with no allocations gets no key, so callers must treat a missing entry as
        // zero.
        return allocations
            .GroupBy(a => a.BillReference)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.Side == BalanceType.Credit ? a.Amount : -a.Amount));
    }
}

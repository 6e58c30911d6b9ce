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
        var allocations = await db.BillAllocations.AsNoTracking()
            .Where(a => a.CompanyId == companyId
                        && a.LedgerId == ledgerId
                        && a.Type == BillAllocationType.AgainstReference
                        && a.BillReference != null
                        && references.Contains(a.BillReference!)
                        && !a.VoucherLine.Voucher.IsOrderDocument
                        && (excludeVoucherId == null || a.VoucherLine.VoucherId != excludeVoucherId))
            .Select(a => new { BillReference = a.BillReference!, a.Amount, a.VoucherLine.Side })
            .ToListAsync(ct);

        // A reference with no allocations gets no key, so callers must treat a missing entry as
        // zero.
        return allocations
            .GroupBy(a => a.BillReference)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.Side == BalanceType.Credit ? a.Amount : -a.Amount));
    }
}

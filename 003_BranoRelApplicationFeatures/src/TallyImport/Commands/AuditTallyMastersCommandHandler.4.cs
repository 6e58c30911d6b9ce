using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class AuditTallyMastersCommandHandler : IRequestHandler<AuditTallyMastersCommand, TallyMastersAuditDto>
{
    // Per ledger: vouchers entered directly in ERP (not by the Tally importer) and imported vouchers since deleted in ERP,
    // each as distinct voucher count plus net amount (debit positive), up to and including asOf.
    private async Task<Dictionary<Guid, ErpActivity>> GetErpActivityAsync(List<Guid> ledgerIds, Guid cid, DateOnly asOf, CancellationToken ct)
    {
        var result = new Dictionary<Guid, ErpActivity>();
        // An empty ledger list skips both queries and returns an empty map.
        if (ledgerIds.Count == 0) return result;

        var importerId = SystemUsers.TallyImportUserId;
        try
        {
            var entered = await _db.VoucherLines.AsNoTracking()
                .Where(l => ledgerIds.Contains(l.LedgerId))
                .Join(_db.Vouchers.Where(v => v.CompanyId == cid && v.Status == VoucherStatus.Posted && v.VoucherDate <= asOf
                        && v.CreatedByUserId != importerId),
                    l => l.VoucherId, v => v.Id,
                    (l, v) => new { l.LedgerId, l.VoucherId, l.Side, l.Amount })
                .ToListAsync(ct);

            // IgnoreQueryFilters is needed because IsDeleted rows would otherwise be filtered out;
            // CompanyId must therefore be checked explicitly here.
            var deleted = await _db.VoucherLines.AsNoTracking()
                .Where(l => ledgerIds.Contains(l.LedgerId))
                .Join(_db.Vouchers.IgnoreQueryFilters().Where(v => v.CompanyId == cid && v.IsDeleted && v.Status == VoucherStatus.Posted
                        && v.VoucherDate <= asOf && v.CreatedByUserId == importerId),
                    l => l.VoucherId, v => v.Id,
                    (l, v) => new { l.LedgerId, l.VoucherId, l.Side, l.Amount })
                .ToListAsync(ct);

            // Only ledgers with at least one matching line get an entry; ledgers with no activity
            // are absent from the result rather than zeroed.
            foreach (var id in entered.Select(x => x.LedgerId).Concat(deleted.Select(x => x.LedgerId)).Distinct())
            {
                var enteredLines = entered.Where(x => x.LedgerId == id).ToList();
                var deletedLines = deleted.Where(x => x.LedgerId == id).ToList();
                // Debit adds and credit subtracts: debit 500 and credit 200 on one ledger give a
                // net of 300.
                var enteredNet = enteredLines.Sum(x => x.Side == BalanceType.Debit ? x.Amount : -x.Amount);
                var deletedNet = deletedLines.Sum(x => x.Side == BalanceType.Debit ? x.Amount : -x.Amount);
                result[id] = new ErpActivity(
                    enteredLines.Select(x => x.VoucherId).Distinct().Count(), enteredNet,
                    deletedLines.Select(x => x.VoucherId).Distinct().Count(), deletedNet);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is rethrown, but any other failure returns whatever ledgers were
            // already added, possibly none.
            _logger.LogWarning(ex, "Looking up the vouchers entered/deleted in ConnectERP for the mismatched ledgers of company {CompanyId} failed", cid);
        }

        return result;
    }
}

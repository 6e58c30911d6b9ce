using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Common;
using BranoRel.Domain.Entities.Loyalty;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

/// <summary>
/// Idempotent reward-point recalculation for a Sales Invoice. Compares the
/// already-posted <see cref="RewardPointTransactionType.Accrual"/> /
/// <see cref="RewardPointTransactionType.CreditNoteReversal"/> /
/// <see cref="RewardPointTransactionType.Recalculation"/> rows for the voucher with
/// what <see cref="RewardPointsCalculator.ComputeAsync"/> produces against the
/// current settings, and posts only the delta as
/// <see cref="RewardPointTransactionType.Recalculation"/> rows. The ledger remains
/// append-only — every reversal / re-credit is its own row. Safe to run
/// repeatedly: a second invocation finds no delta and writes nothing.
/// </summary>
public record RecalculateRewardPointsCommand(Guid CompanyId, Guid VoucherId) : IRequest<RecalculateRewardPointsResultDto>, ICompanyScopedRequest;

/// <summary>
/// Result of a recalculation pass.
/// </summary>
public record RecalculateRewardPointsResultDto(
    bool Adjusted,
    int TransactionsPosted,
    int NetPointsDelta);

public class RecalculateRewardPointsCommandHandler
    : IRequestHandler<RecalculateRewardPointsCommand, RecalculateRewardPointsResultDto>
{
    private readonly IApplicationDbContext _db;
    public RecalculateRewardPointsCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<RecalculateRewardPointsResultDto> Handle(
        RecalculateRewardPointsCommand request, CancellationToken cancellationToken)
    {
        // A null target means the invoice currently earns nothing, so every prior net for it must
        // be reversed below.
        var target = await RewardPointsCalculator.ComputeAsync(
            _db, request.CompanyId, request.VoucherId, cancellationToken);

        // Existing earn/refund/adjustment rows for this voucher, grouped by ledger — the
        // sum of all prior rows per (voucher × ledger) is the net effect of every pass
        // for this invoice so far. Includes adjustments from a previous recalc so
        // running twice in a row results in a zero delta the second time.
        var existingRows = await _db.RewardPointTransactions
            .Where(t => t.CompanyId == request.CompanyId
                     && t.SourceVoucherId == request.VoucherId
                     && (t.TransactionType == RewardPointTransactionType.Accrual
                      || t.TransactionType == RewardPointTransactionType.CreditNoteReversal
                      || t.TransactionType == RewardPointTransactionType.Recalculation))
            .ToListAsync(cancellationToken);

        // Returning here skips the voucher lookup and writes nothing when there is neither a
        // target nor history.
        if (target is null && existingRows.Count == 0)
        {
            // Nothing to do: no current target and no prior rows for this voucher.
            return new RecalculateRewardPointsResultDto(false, 0, 0);
        }

        // Summing per ledger folds earlier adjustments in, e.g. Earned 100 plus Adjustment -30
        // nets to 70.
        var existingNetByLedger = existingRows
            .GroupBy(t => t.LedgerId)
            .ToDictionary(g => g.Key, g => g.Sum(t => t.Points));

        // The number is only used in descriptions; a deleted voucher still gets its rows reversed
        // under a placeholder label.
        var voucherNumber = await _db.Vouchers
            .AsNoTracking()
            .Where(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId)
            .Select(v => v.VoucherNumber)
            .FirstOrDefaultAsync(cancellationToken) ?? "(voucher no longer found)";

        int transactionsPosted = 0;
        int netDelta = 0;

        // Post a delta row for the target ledger — including one that previously
        // had no row at all.
        if (target is not null)
        {
            var existingNet = existingNetByLedger.GetValueOrDefault(target.LedgerId, 0);
            // Example: target 120, existing net 70, so an Adjustment of +50 is posted; a zero
            // delta writes no row, which keeps reruns idempotent.
            var delta = target.SignedPoints - existingNet;
            if (delta != 0)
            {
                // Negative values already carry "-" from ToString, so only positives get an
                // explicit "+".
                var sign = delta > 0 ? $"+{delta}" : delta.ToString();
                _db.RewardPointTransactions.Add(new RewardPointTransaction(
                    request.CompanyId,
                    target.LedgerId,
                    delta,
                    RewardPointTransactionType.Recalculation,
                    request.VoucherId,
                    $"Recalculated for invoice {voucherNumber}: adjusted by {sign} point(s) to match current reward points settings"));
                transactionsPosted++;
                netDelta += delta;
            }
        }

        // Any ledger that had points from this voucher earlier but is no longer
        // targeted at all gets a compensating row.
        foreach (var (ledgerId, net) in existingNetByLedger)
        {
            // The target ledger was already settled above; reversing it here would cancel that
            // delta.
            if (target is not null && ledgerId == target.LedgerId) continue;
            // A ledger that already nets to zero needs no compensating row.
            if (net == 0) continue;
            // Posting the negated net brings the ledger's total for this voucher to zero, e.g. net
            // 70 becomes a -70 row.
            var removal = -net;
            _db.RewardPointTransactions.Add(new RewardPointTransaction(
                request.CompanyId,
                ledgerId,
                removal,
                RewardPointTransactionType.Recalculation,
                request.VoucherId,
                $"Recalculated for invoice {voucherNumber}: removed {net} point(s) no longer attributable to this ledger (reattributed or no longer eligible)"));
            transactionsPosted++;
            netDelta += removal;
        }

        // Save runs only when a row was added, so a no-delta pass does not touch the database.
        if (transactionsPosted > 0)
            await _db.SaveChangesAsync(cancellationToken);

        // NetPointsDelta sums every posted row across ledgers, so a reattribution of 70 points
        // between two ledgers reports zero.
        return new RecalculateRewardPointsResultDto(transactionsPosted > 0, transactionsPosted, netDelta);
    }
}

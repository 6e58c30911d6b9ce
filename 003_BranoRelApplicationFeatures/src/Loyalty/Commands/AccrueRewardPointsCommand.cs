using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Common;
using BranoRel.Domain.Entities.Loyalty;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

/// <summary>
/// Records the points contribution of a finalized voucher as a single signed ledger
/// entry. Sales / Sales Order produce a positive Earned row; Sales Return and Credit
/// Note produce a negative Reversed row. Idempotent on (SourceVoucherId, TransactionType).
/// </summary>
public record AccrueRewardPointsCommand(Guid CompanyId, Guid VoucherId) : IRequest<bool>, ICompanyScopedRequest;

public class AccrueRewardPointsCommandHandler : IRequestHandler<AccrueRewardPointsCommand, bool>
{
    private readonly IApplicationDbContext _db;

    public AccrueRewardPointsCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<bool> Handle(AccrueRewardPointsCommand request, CancellationToken cancellationToken)
    {
        var target = await RewardPointsCalculator.ComputeAsync(_db, request.CompanyId, request.VoucherId, cancellationToken);
        // Null from the calculator means nothing is recorded and the caller sees false.
        if (target is null) return false;

        // The duplicate check covers voucher and transaction type together, so one voucher can
        // hold at most one Earned and one Reversed row, and re-running the command adds nothing.
        var alreadyAccrued = await _db.RewardPointTransactions
            .AnyAsync(t => t.SourceVoucherId == request.VoucherId && t.TransactionType == target.TransactionType, cancellationToken);
        if (alreadyAccrued) return false;

        // Narration depends only on the transaction type, so a Sales Return also reads "credit
        // note".
        var narration = target.TransactionType == RewardPointTransactionType.CreditNoteReversal
            ? $"Reversed for credit note {target.VoucherNumber}"
            : $"Earned from invoice {target.VoucherNumber}";

        _db.RewardPointTransactions.Add(new RewardPointTransaction(
            request.CompanyId, target.LedgerId, target.SignedPoints, target.TransactionType,
            request.VoucherId, narration));

        // Returns true only after the new ledger row has been saved.
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}

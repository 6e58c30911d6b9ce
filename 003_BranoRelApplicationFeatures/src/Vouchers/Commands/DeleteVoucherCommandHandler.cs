using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Domain.Enums;
using MediatR;
using BranoRel.Shared.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Deletes a voucher scoped to its company, after branch-ownership, edit-lock and spent-credit
/// checks, then reconciles reward points for sales-type vouchers once the delete has committed.
/// </summary>
public class DeleteVoucherCommandHandler : IRequestHandler<DeleteVoucherCommand>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    // Fired on-ledger side effects (e.g. reward-point reconciliation) after the delete persists.
    private readonly ISender _sender;
    private readonly ILogger<DeleteVoucherCommandHandler> _logger;

    public DeleteVoucherCommandHandler(IApplicationDbContext db, ISender sender, ILogger<DeleteVoucherCommandHandler> logger,
        ICurrentUserService? currentUser = null)
    {
        _db = db;
        // Stored even when no user service is supplied; the ownership check receives it as given.
        _currentUser = currentUser!;
        _sender = sender;
        _logger = logger;
    }

    public async Task Handle(DeleteVoucherCommand request, CancellationToken cancellationToken)
    {
        var voucher = await _db.Vouchers
            .Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Voucher), request.VoucherId);

        // Block a company branch from deleting another branch's voucher in its Document Book
        // (Phases 6-7). No-op for master, standalone and supplier-branch companies.
        await BranchVoucherOwnership.EnsureChangeableAsync(_db, _currentUser, voucher, "delete", cancellationToken);

        // Captured before Remove so the post-delete reconciliation still knows the voucher's
        // category; a voucher without a loaded type yields null and skips both the Sales Order
        // path and reconciliation.
        var category = voucher.VoucherType?.Category;

        // Age-based edit lock only; the month check (chk_voucher_editable_month)
        // blocks deletion in locked months, which is the unconditional wall.
        await BranoRel.Application.Features.Vouchers.Common.VoucherEditLock.EnsureNotLockedAsync(_db, voucher, "deleted", cancellationToken);
        // Refuses the delete while credit referencing this voucher has been spent, so removing it
        // cannot orphan an applied credit.
        await BranoRel.Application.Features.Vouchers.Returns.CreditReferenceLock.EnsureNotSpentAsync(_db, request.CompanyId, voucher.Id, "deleted", cancellationToken);

        // A Sales Order record carries no ledger postings (its value lives in its Lines), so it can be
        // deleted outright — but only while nothing has been collected against it.
        if (category == VoucherCategory.SalesOrder)
        {
            await SalesOrderCancellation.EnsureNoPaymentsAsync(_db, voucher, cancellationToken);
            // Reward points collected on that bill are not a payment but do come back off the
            // customer -- without this they are lost for good. The account-sweep below cannot
            // undo them either: a Sales Order has no postings of its own.
            await SalesOrderCancellation.ReturnRedeemedPointsAsync(_db, voucher, cancellationToken);
        }

        // Every check above throws before this point, so a refused delete leaves nothing removed
        // and nothing saved.
        _db.Vouchers.Remove(voucher);
        await _db.SaveChangesAsync(cancellationToken);

        // If this was a points-earning or points-redeeming voucher, recompute balances. Best-effort: the
        // delete above already committed, so a reconciliation fault is logged, never surfaced as a 500
        // that would make a successful delete look like it failed.
        if (category is VoucherCategory.Sales or VoucherCategory.PosInvoice)
        {
            // Sent with the deleted voucher's id so the loyalty side can recompute without the
            // row; cancellation still propagates because the filter excludes
            // OperationCanceledException.
            try { await _sender.Send(new BranoRel.Application.Features.Loyalty.Commands.RecalculateRewardPointsCommand(
                    request.CompanyId, request.VoucherId), cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _logger.LogWarning(ex, "Reward-points reconciliation failed for deleted voucher {VoucherId} (best-effort, delete still saved)", request.VoucherId); }
        }
    }
}

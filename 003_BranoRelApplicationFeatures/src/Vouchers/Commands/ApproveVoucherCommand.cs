/*
 * Approves one pending voucher of a company and posts it in a single database transaction, which
 * the execution strategy retries as a whole. The voucher is loaded with its type and lines, then
 * goes through the branch ownership check and the status check before being approved, posted,
 * saved and committed. For sales, POS invoice and debit note vouchers, a reward-points accrual
 * command is sent after the commit. An error before the commit rolls the transaction back and is
 * rethrown; an accrual error other than cancellation is only logged.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>Approves a single pending (unposted) voucher.</summary>
public record ApproveVoucherCommand(Guid CompanyId, Guid VoucherId)
    : IRequest, ICompanyScopedRequest;

/// <summary>
/// Rejects Guid.Empty for either id.
/// </summary>
public class ApproveVoucherCommandValidator : AbstractValidator<ApproveVoucherCommand>
{
    public ApproveVoucherCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty();
    }
}

/// <summary>
/// Approves ONE voucher. A voucher can only be approved while it is
/// <see cref="VoucherStatus.PendingApproval"/>; a row that has already moved on comes back as a
/// <see cref="FluentValidation.ValidationException"/> so its message can be shown as is.
/// </summary>
public class ApproveVoucherCommandHandler : IRequestHandler<ApproveVoucherCommand>
{
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// May be null when the constructor gets none; it is passed on to the branch ownership check as
    /// is.
    /// </summary>
    private readonly ICurrentUserService? _currentUser;
    private readonly ILogger<ApproveVoucherCommandHandler> _logger;
    private readonly ISender _sender;

    public ApproveVoucherCommandHandler(
        IApplicationDbContext db,
        ILogger<ApproveVoucherCommandHandler> logger,
        ISender sender,
        ICurrentUserService? currentUser = null)
    {
        _db = db;
        _currentUser = currentUser;
        _logger = logger;
        _sender = sender;
    }

    public async Task Handle(ApproveVoucherCommand request, CancellationToken cancellationToken)
    {
        // Run inside the execution strategy so a transient fault retries the whole unit,
        // transaction included.
        await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // The transaction is opened inside the strategy delegate, so each retry starts with a
            // fresh one.
            await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);

            try
            {
                // Filtering on CompanyId as well as Id makes another company's voucher look not
                // found; the VoucherType include is what the Post call relies on.
                var voucher = await _db.Vouchers
                    .Include(v => v.VoucherType)
                    .Include(v => v.Lines)
                    .Include(v => v.ItemLines)
                    .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, cancellationToken);

                if (voucher is null)
                    throw new NotFoundException(nameof(Voucher), request.VoucherId);

                // Ownership is checked before status, so a voucher the user may not change fails
                // here even when it is not pending.
                await BranchVoucherOwnership.EnsureChangeableAsync(_db, _currentUser, voucher, "approve", cancellationToken);

                if (voucher.Status != VoucherStatus.PendingApproval)
                    throw new FluentValidation.ValidationException($"Only vouchers pending approval can be approved (this voucher is {voucher.Status}).");

                voucher.Approve();
                voucher.Post(voucher.VoucherType!.IsApprovalRequired, voucher.VoucherType.Category);

                await _db.SaveChangesAsync(cancellationToken);
                // Committing before the accrual keeps the approval in place whatever the accrual
                // does.
                await transaction.CommitAsync(cancellationToken);

                // Loyalty accrual is best-effort and runs after the commit.
                if (voucher.VoucherType?.Category is VoucherCategory.Sales or VoucherCategory.PosInvoice or VoucherCategory.DebitNote)
                {
                    // The exception filter lets cancellation propagate; any other accrual error is
                    // logged and swallowed.
                    try
                    {
                        await _sender.Send(
                            new Features.Loyalty.Commands.AccrueRewardPointsCommand(request.CompanyId, voucher.Id),
                            cancellationToken);
                    }
                    catch (Exception accrualEx) when (accrualEx is not OperationCanceledException)
                    {
                        _logger.LogWarning(accrualEx,
                            "Reward-points accrual failed for voucher {VoucherId} (best-effort, approval still succeeded)",
                            voucher.Id);
                    }
                }
            }
            catch
            {
                // CancellationToken.None lets the rollback run even when the request's token has
                // been cancelled.
                await transaction.RollbackAsync(CancellationToken.None);
                throw;
            }
        });
    }
}

/*
 * Cancels an accounting voucher in place and applies follow-up effects by voucher category. The
 * handler loads the voucher with its type and runs the ownership, edit-lock and spent-credit
 * checks, which throw before any change is made. It then cancels the voucher. Sales orders also
 * get redeemed points returned and a dealer alert queued, and both are saved with the cancellation
 * in one SaveChangesAsync. POS invoices, sales and credit notes instead trigger a reward-points
 * recalculation that is sent after the save. Failures in the alert or the recalculation are logged
 * and swallowed, except for operation cancellation.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Reason is passed to voucher.Cancel and reused in the dealer alert text.
/// </summary>
public record CancelVoucherCommand(Guid CompanyId, Guid VoucherId, string Reason)
    : IRequest, ICompanyScopedRequest;

public class CancelVoucherCommandValidator : AbstractValidator<CancelVoucherCommand>
{
    public CancelVoucherCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty();
        // An empty reason gets its own message, and anything over 500 characters fails the length
        // rule.
        RuleFor(x => x.Reason).NotEmpty().WithMessage("A reason is required to cancel a voucher.").MaximumLength(500);
    }
}

/// <summary>Cancels a voucher. Cancelled vouchers are never deleted.</summary>
public class CancelVoucherCommandHandler : IRequestHandler<CancelVoucherCommand>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService? _currentUser;
    private readonly MediatR.ISender _sender;
    private readonly Microsoft.Extensions.Logging.ILogger<CancelVoucherCommandHandler> _logger;

    /// <summary>
    /// currentUser is optional and may be null; it is only forwarded to the ownership check.
    /// </summary>
    public CancelVoucherCommandHandler(
        IApplicationDbContext db,
        ISender sender,
        Microsoft.Extensions.Logging.ILogger<CancelVoucherCommandHandler> logger,
        ICurrentUserService? currentUser = null)
    {
        _db = db;
        _currentUser = currentUser;
        _sender = sender;
        _logger = logger;
    }

    public async Task Handle(CancelVoucherCommand request, CancellationToken cancellationToken)
    {
        var voucher = await _db.Vouchers
            .Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Voucher), request.VoucherId);

        // Only the creating branch may change its own voucher.
        await BranoRel.Application.Features.BranchSync.Policy.BranchVoucherOwnership
            .EnsureChangeableAsync(_db, _currentUser, voucher, "cancel", cancellationToken);
        // VoucherType is eagerly loaded above so the category is available here; a missing type
        // yields null, which matches none of the category branches below.
        var category = voucher.VoucherType?.Category;
        // Per-voucher edit lock.
        await VoucherEditLock.EnsureNotLockedAsync(_db, voucher, "cancelled", cancellationToken);
        await BranoRel.Application.Features.Vouchers.Returns.CreditReferenceLock
            .EnsureNotSpentAsync(_db, request.CompanyId, voucher.Id, "cancelled", cancellationToken);
        // Runs only after every guard passes, so a locked or spent voucher is never marked
        // cancelled.
        voucher.Cancel(request.Reason);

        if (category == VoucherCategory.SalesOrder)
            await SalesOrderCancellation.ReturnRedeemedPointsAsync(_db, voucher, cancellationToken);

        // Alert the ordering dealer (best-effort, same transaction).
        if (category == VoucherCategory.SalesOrder && voucher.PartyLedgerId is { } dealerLedger)
        {
            // Wrapped so that a failing alert cannot block the cancellation: the exception is
            // logged and the save below still runs.
            try
            {
                var (t, e) = BranoRel.Application.Features.Notifications.Common.OrderNotifications
                    .OrderCancelledForDealer(voucher.VoucherNumber, request.Reason);
                await BranoRel.Application.Features.Notifications.Common.OrderNotifications.AddDealerAlertAsync(
                    _db, request.CompanyId, dealerLedger, voucher.Id, t, e, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Order-cancelled alert could not be prepared for order {VoucherId} (cancellation still saved)", request.VoucherId);
            }
        }

        // Persists the cancellation, any returned points and any alert together; the recalculation
        // below runs only if this save succeeds.
        await _db.SaveChangesAsync(cancellationToken);

        // Recalculate reward points — SAMPLE, SALES and CN cancel (type 8/19/5).
        if (category is VoucherCategory.PosInvoice or VoucherCategory.Sales or VoucherCategory.CreditNote)
        {
            try
            {
                // Sent as a separate command after the cancellation is persisted, so a failure
                // here does not undo the saved cancellation.
                await _sender.Send(new BranoRel.Application.Features.Loyalty.Commands.RecalculateRewardPointsCommand(
                    request.CompanyId, request.VoucherId), cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Reward-points reconciliation failed for cancelled voucher {VoucherId} (best-effort, cancellation still saved)", request.VoucherId);
            }
        }
    }
}

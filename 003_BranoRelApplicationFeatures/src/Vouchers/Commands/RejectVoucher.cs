using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Notifications.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>Reject a voucher sitting in <see cref="VoucherStatus.PendingApproval"/>, with a reason.</summary>
public record RejectVoucherCommand(
    Guid CompanyId,
    Guid VoucherId,
    string Reason) : IRequest, ICompanyScopedRequest;

/// <summary>
/// Input rules run before the handler; a blank reason or one over 500 characters never reaches the
/// voucher.
/// </summary>
public class RejectVoucherCommandValidator : AbstractValidator<RejectVoucherCommand>
{
    public RejectVoucherCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty();
        RuleFor(x => x.Reason).NotEmpty().WithMessage("A reason is required to reject a voucher.").MaximumLength(500);
    }
}

public class RejectVoucherCommandHandler : IRequestHandler<RejectVoucherCommand>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<RejectVoucherCommandHandler> _logger;

    public RejectVoucherCommandHandler(IApplicationDbContext db, ILogger<RejectVoucherCommandHandler> logger, ICurrentUserService? currentUser = null)
    {
        _db = db;
        // Optional so the handler can be built without a user service; the field may then hold
        // null, and it is passed on as is to the ownership check.
        _currentUser = currentUser!;
        _logger = logger;
    }

    public async Task Handle(RejectVoucherCommand request, CancellationToken cancellationToken)
    {
        // Filtering on both id and company means a voucher from another company reads as not found
        // rather than revealing that it exists.
        var voucher = await _db.Vouchers.Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException("Voucher", request.VoucherId);

        // Rejecting is a role decision (APPROVE_VOUCHER, gated at the presentation layer),
        // not a branch-scope question — see BranchVoucherOwnership. Refuse once the voucher
        // has been synced into head office, which holds its own copy of the row.
        await BranchVoucherOwnership.EnsureChangeableAsync(_db, _currentUser, voucher, "reject", cancellationToken);

        // The ownership check runs first, so a voucher already synced to head office is refused
        // for that reason before its status is looked at.
        if (voucher.Status != VoucherStatus.PendingApproval)
            throw new ValidationException($"Only vouchers pending approval can be rejected (this voucher is {voucher.Status}).");

        voucher.Reject(request.Reason);

        // A rejected rider order must reach the dealer — it would otherwise sit invisible
        // while the order they placed is dead. Same best-effort shape as the submitted
        // alert in CreateVoucher: the rejection is already decided and must stand even if
        // the alert cannot be written, so a failure is logged, not thrown. (FIXPACK_UI_21.)
        if (voucher.VoucherType?.Category == VoucherCategory.SalesOrder && voucher.PartyLedgerId is { } dealerLedgerId)
        {
            // The alert is only staged on the context here; the single save below writes it
            // together with the rejection.
            try
            {
                var (title, body) = OrderNotifications.OrderRejectedForDealer(voucher.VoucherNumber, request.Reason);
                await OrderNotifications.AddDealerAlertAsync(_db, request.CompanyId, dealerLedgerId, voucher.Id, title, body, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Order-rejected alert could not be prepared for order {VoucherId} (rejection still saved)", request.VoucherId);
            }
        }

        // The one save covers both the rejection and any staged alert, so the two are committed
        // together.
        await _db.SaveChangesAsync(cancellationToken);
    }
}

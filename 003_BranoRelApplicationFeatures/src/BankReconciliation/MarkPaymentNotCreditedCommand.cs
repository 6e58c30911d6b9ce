/*
 * Marks an expected customer payment as never credited by the bank and voids its receipt voucher
 * through the mediator. The handler loads the payment within the requesting company and requires
 * it to still be awaiting confirmation. It then cancels any linked voucher that is not already
 * cancelled, and only afterwards records the not-credited state and saves.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BankReconciliation;

/// <summary>
/// Manual close of a payment that was expected on the statement but never arrived. Marks
/// <c>NotCredited</c> and voids the receipt voucher it created, so the cash/bank balance stops
/// including money that isn't there. Requires a reason for the audit trail.
/// </summary>
public record MarkPaymentNotCreditedCommand(Guid CompanyId, Guid PaymentId, string Reason)
    : IRequest, ICompanyScopedRequest;

public class MarkPaymentNotCreditedCommandValidator : AbstractValidator<MarkPaymentNotCreditedCommand>
{
    public MarkPaymentNotCreditedCommandValidator()
    {
        RuleFor(x => x.Reason)
            .NotEmpty().WithMessage("Say why the money was not credited (for example: not on the statement after 5 days).")
            .MaximumLength(500);
    }
}

public class MarkPaymentNotCreditedCommandHandler : IRequestHandler<MarkPaymentNotCreditedCommand>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;
    private readonly IDateTimeProvider _clock;
    private readonly ICurrentUserService _user;

    public MarkPaymentNotCreditedCommandHandler(
        IApplicationDbContext db, ISender sender, IDateTimeProvider clock, ICurrentUserService user)
    {
        _db = db;
        _sender = sender;
        _clock = clock;
        _user = user;
    }

    public async Task Handle(MarkPaymentNotCreditedCommand request, CancellationToken ct)
    {
        // Filtering on CompanyId as well as Id means another company's payment is reported as not
        // found.
        var payment = await _db.OrderPayments
            .FirstOrDefaultAsync(p => p.Id == request.PaymentId && p.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("OrderPayment", request.PaymentId);

        // Any other reconciliation status, including one already marked not credited, is rejected
        // as a conflict, so the step cannot be repeated.
        if (payment.ReconStatus != PaymentReconStatus.Awaiting)
            throw new ConflictException("Only a payment that is awaiting bank confirmation can be marked as not credited.");

        // The trimmed reason is the value stored on the payment and appended to the voucher
        // cancellation text, so whitespace-only input is refused here.
        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
            throw new ValidationAppException(new Dictionary<string, string[]> { ["Reason"] = new[] { "Say why the money was not credited." } });

        // Void the receipt voucher posted earlier (skipped if it was never raised or is already cancelled).
        if (payment.ReceiptVoucherId.HasValue)
        {
            // Projecting to a nullable status lets a missing voucher row come back as null instead
            // of a default enum value, so nothing is cancelled for it.
            var voucherStatus = await _db.Vouchers.AsNoTracking()
                .Where(v => v.Id == payment.ReceiptVoucherId.Value)
                .Select(v => (VoucherStatus?)v.Status)
                .FirstOrDefaultAsync(ct);

            // This runs before MarkNotCredited, so if the cancel send throws, the payment is left
            // unchanged and unsaved.
            if (voucherStatus.HasValue && voucherStatus.Value != VoucherStatus.Cancelled)
                await _sender.Send(new CancelVoucherCommand(
                    request.CompanyId, payment.ReceiptVoucherId.Value,
                    "Payment not credited in bank: " + reason), ct);
        }

        payment.MarkNotCredited(reason, _user.UserId, _clock.UtcNow);
        await _db.SaveChangesAsync(ct);
    }
}

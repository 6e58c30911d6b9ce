using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Compliance.Commands;

/// <summary>
/// Only Irn is required; the ack number, ack date and QR code may each be null and are passed
/// through unchanged.
/// </summary>
public record MarkEInvoiceAcknowledgedCommand(
    Guid CompanyId,
    Guid VoucherId,
    string Irn,
    string? IrnAckNo,
    DateOnly? IrnAckDate,
    string? IrnQrCode)
    : IRequest<Unit>, ICompanyScopedRequest;

public class MarkEInvoiceAcknowledgedCommandValidator : AbstractValidator<MarkEInvoiceAcknowledgedCommand>
{
    public MarkEInvoiceAcknowledgedCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty();
        RuleFor(x => x.Irn).NotEmpty()
            .WithMessage("The IRN the IRP issued is required.");
    }
}

public class MarkEInvoiceAcknowledgedCommandHandler : IRequestHandler<MarkEInvoiceAcknowledgedCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Optional so the handler can be built without a user service; the branch check then receives
    /// null.
    /// </summary>
    private readonly ICurrentUserService? _currentUser;

    public MarkEInvoiceAcknowledgedCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService? currentUser = null)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Unit> Handle(MarkEInvoiceAcknowledgedCommand request, CancellationToken ct)
    {
        // Verify the voucher exists in this company before stamping IRN
        // details onto it.
        var voucher = await _db.Vouchers
                          .FirstOrDefaultAsync(
                              v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, ct)
                      ?? throw new NotFoundException(nameof(Voucher), request.VoucherId);

        // An IRN can only be acknowledged against a voucher the current
        // user's branch may change.
        await BranchVoucherOwnership.EnsureChangeableAsync(_db, _currentUser, voucher, "change", ct);

        // Details are stamped onto the tracked voucher but only persist with the single save
        // below, together with the record change.
        voucher.SetEInvoiceDetails(request.Irn, request.IrnAckNo, request.IrnAckDate, request.IrnQrCode);

        // Mark any existing e-Invoice record for this voucher as acknowledged;
        // if there is none, insert an acknowledged record without a payload.
        var existing = await _db.EInvoiceRecords
                           .FirstOrDefaultAsync(r => r.VoucherId == voucher.Id, ct);
        // Looks up by voucher alone, so a second acknowledgement of the same voucher updates the
        // existing record rather than adding another.
        if (existing is null)
        {
            // The new record is created already acknowledged with an empty JSON object as its
            // payload.
            _db.EInvoiceRecords.Add(new EInvoiceRecord(
                request.CompanyId,
                voucher.Id,
                "{}",       // no payload captured for this backfill
                true));
        }
        else
        {
            existing.MarkAcknowledged();
        }

        // One save commits both the voucher details and the e-Invoice record, so neither is
        // written without the other.
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}

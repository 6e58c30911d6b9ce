/*
 * Cancels a voucher's e-Invoice through the GSP client, then marks the local e-Invoice record
 * cancelled. The validator limits the reason code to four values. The handler checks, in order, a
 * company-scoped voucher lookup, branch ownership, the company lookup, a non-blank IRN and an
 * existing record, so any failed check throws before the external call. The record is changed and
 * saved only after the GSP call returns, so a throwing GSP call leaves local state untouched.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Commands;

public class CancelEInvoiceViaGspCommandValidator : AbstractValidator<CancelEInvoiceViaGspCommand>
{
    public CancelEInvoiceViaGspCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty();
        // Only the exact strings "1" to "4" pass, so values such as "01", " 1" or null fail.
        RuleFor(x => x.CancelReasonCode)
            .Must(c => c is "1" or "2" or "3" or "4")
            .WithMessage("Cancel reason must be one of: 1 (Duplicate), 2 (Data entry mistake), 3 (Order Cancelled), 4 (Others).");
    }
}

/// <summary>
/// currentUser defaults to null, so the handler can be built without a user service; it is only
/// forwarded to the ownership check.
/// </summary>
public class CancelEInvoiceViaGspCommandHandler(
    IApplicationDbContext db,
    IGspClient gspClient,
    ICurrentUserService? currentUser = null) : IRequestHandler<CancelEInvoiceViaGspCommand, Unit>
{
    public async Task<Unit> Handle(CancelEInvoiceViaGspCommand request, CancellationToken ct)
    {
        // Only the creating branch may act on the voucher (and its IRN).
        var voucher = await db.Vouchers.FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Voucher), request.VoucherId);
        await BranoRel.Application.Features.BranchSync.Policy.BranchVoucherOwnership
            .EnsureChangeableAsync(db, currentUser, voucher, "cancel the e-Invoice of", ct);
        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Company), request.CompanyId);
        if (string.IsNullOrWhiteSpace(voucher.Irn))
            throw new ConflictException("This voucher has no IRN to cancel.");

        // Matched by voucher id alone, because the voucher has already been tied to the company
        // above.
        var record = await db.EInvoiceRecords.FirstOrDefaultAsync(r => r.VoucherId == request.VoucherId, ct)
                   ?? throw new NotFoundException(nameof(EInvoiceRecord), request.VoucherId);

        await gspClient.CancelEInvoiceAsync(company, voucher.Irn, request.CancelReasonCode, request.Remarks, ct);

        // A Remarks value of any nonzero length, even spaces, is stored as is; a null or empty
        // value with code 3 stores "Cancelled (reason code 3)".
        record.Cancel(request.Remarks is { Length: > 0 } ? request.Remarks : $"Cancelled (reason code {request.CancelReasonCode})");
        await db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}

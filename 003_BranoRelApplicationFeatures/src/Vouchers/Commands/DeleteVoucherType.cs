/*
 * Removes a company's voucher type, or only deactivates it when any voucher in that company still
 * points at it. System-defined types raise ConflictException and are left unchanged. Each path
 * ends in one SaveChangesAsync and returns Unit.Value.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Commands;

public record DeleteVoucherTypeCommand(Guid CompanyId, Guid VoucherTypeId) : IRequest<Unit>, ICompanyScopedRequest;

public class DeleteVoucherTypeCommandHandler : IRequestHandler<DeleteVoucherTypeCommand, Unit>
{
    private readonly IApplicationDbContext _db;

    public DeleteVoucherTypeCommandHandler(IApplicationDbContext db)
        => _db = db;

    public async Task<Unit> Handle(DeleteVoucherTypeCommand request, CancellationToken cancellationToken)
    {
        // Filtering on CompanyId as well as Id means a type id from another company yields
        // NotFoundException rather than a delete.
        var voucherType = await _db.VoucherTypes
            .FirstOrDefaultAsync(vt => vt.CompanyId == request.CompanyId && vt.Id == request.VoucherTypeId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.VoucherType), request.VoucherTypeId);

        // System-defined types cannot be deleted — they are internal to the ERP's operation
        if (voucherType.IsSystemDefined)
            throw new ConflictException("System-defined voucher types cannot be deleted. You may modify their numbering configuration instead.");

        // If vouchers reference this type, deactivate it instead of deleting to preserve history
        var hasVouchers = await _db.Vouchers
            .AnyAsync(v => v.CompanyId == request.CompanyId && v.VoucherTypeId == request.VoucherTypeId, cancellationToken);

        if (hasVouchers)
        {
            // Deactivate instead of delete
            voucherType.Deactivate();
            // This save persists only the deactivation, and the row stays for the vouchers that
            // reference it.
            await _db.SaveChangesAsync(cancellationToken);
            return Unit.Value;
        }

        // Reached only after the AnyAsync check found no voucher of this type in the company.
        _db.VoucherTypes.Remove(voucherType);
        await _db.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}

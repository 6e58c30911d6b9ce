/*
 * Makes one voucher type the default for its category within a company. It loads the chosen type
 * by both company and id, clears the default flag on every other type in that category, sets it on
 * the chosen one, saves once and returns the type as a DTO. An id belonging to another company
 * raises NotFoundException.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Commands;

public record SetDefaultVoucherTypeCommand(Guid CompanyId, Guid VoucherTypeId) : IRequest<VoucherTypeDto>,
    ICompanyScopedRequest;

public class SetDefaultVoucherTypeCommandHandler : IRequestHandler<SetDefaultVoucherTypeCommand, VoucherTypeDto>
{
    private readonly IApplicationDbContext _db;

    public SetDefaultVoucherTypeCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<VoucherTypeDto> Handle(SetDefaultVoucherTypeCommand request, CancellationToken cancellationToken)
    {
        var voucherType = await _db.VoucherTypes
            .FirstOrDefaultAsync(
                vt => vt.CompanyId == request.CompanyId && vt.Id == request.VoucherTypeId,
                cancellationToken)
            ?? throw new NotFoundException(nameof(VoucherType), request.VoucherTypeId);

        // Every other type in the same category loses its default flag before this one gets it.
        var siblings = await _db.VoucherTypes
            .Where(vt => vt.CompanyId == request.CompanyId
                && vt.Category == voucherType.Category
                && vt.Id != voucherType.Id)
            .ToListAsync(cancellationToken);
        // Siblings exclude the chosen type, so repeating the command for an already-default type
        // leaves exactly that one flagged.
        foreach (var sibling in siblings)
        {
            sibling.SetIsDefault(false);
        }

        voucherType.SetIsDefault(true);

        // A single SaveChangesAsync call writes the cleared flags and the new default together.
        await _db.SaveChangesAsync(cancellationToken);

        // Built from the tracked entity after saving, so IsDefault reads true here.
        return new VoucherTypeDto(
            voucherType.Id, voucherType.Name, voucherType.Category, voucherType.NumberingMethod,
            voucherType.Prefix, voucherType.Suffix, voucherType.ResetNumberingEachFinancialYear,
            voucherType.IsNarrationMandatory, voucherType.IsApprovalRequired, voucherType.IsActive,
            voucherType.StartingNumber, voucherType.NumberWidth, voucherType.FillWithZero,
            voucherType.DefaultLedgerId, voucherType.IsDefault, voucherType.PreviewNextNumber(),
            voucherType.IsSystemDefined, voucherType.Abbreviation, voucherType.PrintTitle,
            voucherType.Declaration, voucherType.Jurisdiction);
    }
}

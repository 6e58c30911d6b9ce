/*
 * Returns a company's active voucher types, mapped to DTOs, through a MediatR query handler that
 * reads the database once and then projects the loaded entities in memory.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Queries;

public record GetVoucherTypesQuery(Guid CompanyId) : IRequest<IReadOnlyCollection<VoucherTypeDto>>, ICompanyScopedRequest;

public class GetVoucherTypesQueryHandler : IRequestHandler<GetVoucherTypesQuery, IReadOnlyCollection<VoucherTypeDto>>
{
    private readonly IApplicationDbContext _db;

    public GetVoucherTypesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyCollection<VoucherTypeDto>> Handle(GetVoucherTypesQuery request, CancellationToken cancellationToken)
    {
        // Inactive types and other companies' types are filtered out in the query; the ordering
        // groups by category, puts the default type first within each category, and then sorts by
        // name.
        var items = await _db.VoucherTypes
            .Where(vt => vt.CompanyId == request.CompanyId && vt.IsActive)
            .OrderBy(vt => vt.Category)
            .ThenByDescending(vt => vt.IsDefault)
            .ThenBy(vt => vt.Name)
            .ToListAsync(cancellationToken);

        // Mapping runs after ToListAsync, so PreviewNextNumber is called on each loaded entity
        // rather than in the database query.
        return items.Select(vt => new VoucherTypeDto(
            vt.Id, vt.Name, vt.Category, vt.NumberingMethod, vt.Prefix, vt.Suffix,
            vt.ResetNumberingEachFinancialYear, vt.IsNarrationMandatory, vt.IsApprovalRequired, vt.IsActive,
            vt.StartingNumber, vt.NumberWidth, vt.FillWithZero,
            vt.DefaultLedgerId, vt.IsDefault, vt.PreviewNextNumber(),
            vt.IsSystemDefined, vt.Abbreviation, vt.PrintTitle, vt.Declaration, vt.Jurisdiction)).ToList();
    }
}

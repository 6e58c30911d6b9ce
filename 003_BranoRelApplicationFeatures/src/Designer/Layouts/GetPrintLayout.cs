/*
 * Loads one print layout of a company and returns it in full, layout JSON included. Both the
 * layout id and the company id must match, so a layout belonging to another company is reported as
 * not found.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Layouts;

public record GetPrintLayoutQuery(Guid CompanyId, Guid LayoutId) : IRequest<PrintLayoutDto>, ICompanyScopedRequest;

public class GetPrintLayoutQueryHandler : IRequestHandler<GetPrintLayoutQuery, PrintLayoutDto>
{
    private readonly IApplicationDbContext _db;
    public GetPrintLayoutQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<PrintLayoutDto> Handle(GetPrintLayoutQuery request, CancellationToken ct)
    {
        // The row is read untracked because it is only mapped to a DTO. A missing row throws
        // NotFoundException rather than returning null.
        var layout = await _db.PrintLayouts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.LayoutId && x.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("PrintLayout", request.LayoutId);

        return PrintLayoutRules.Full(layout);
    }
}

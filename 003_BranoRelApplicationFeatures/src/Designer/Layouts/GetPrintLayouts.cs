/*
 * Lists a company's print layouts as summaries sorted by name, optionally narrowed to one kind.
 * Rows are fetched untracked, and the summary projection runs in memory after the query completes.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Printing;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Layouts;

public record GetPrintLayoutsQuery(Guid CompanyId, string? Kind = null)
    : IRequest<IReadOnlyList<PrintLayoutSummaryDto>>, ICompanyScopedRequest;

public class GetPrintLayoutsQueryHandler : IRequestHandler<GetPrintLayoutsQuery, IReadOnlyList<PrintLayoutSummaryDto>>
{
    private readonly IApplicationDbContext _db;
    public GetPrintLayoutsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<PrintLayoutSummaryDto>> Handle(GetPrintLayoutsQuery request, CancellationToken ct)
    {
        var query = _db.PrintLayouts.AsNoTracking().Where(l => l.CompanyId == request.CompanyId);
        // A null, empty or whitespace kind means all kinds. Any other value must normalise to a
        // known kind, or a validation error is thrown before the query runs.
        if (!string.IsNullOrWhiteSpace(request.Kind))
        {
            var kind = PrintLayoutRules.NormaliseKind(request.Kind);
            // The filter uses the entry taken from PrintLayoutKinds.All, so an input such as "
            // barcodelabel " is compared in that list's spelling.
            query = query.Where(l => l.Kind == kind);
        }

        // Sorting by name happens in the query before materialising, and Summary is then applied
        // to each row.
        var layouts = await query.OrderBy(l => l.Name).ToListAsync(ct);
        return layouts.Select(PrintLayoutRules.Summary).ToList();
    }
}

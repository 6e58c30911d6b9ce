using BranoRel.Application.Features.Roles.Common;
using MediatR;

namespace BranoRel.Application.Features.Roles.Queries;

/// <summary>Read-only projection of the server-enforced report/action registry.</summary>
public record ReportKeyDto(string Key, string Label, string Category, bool ServerEnforced);

/// <summary>
/// Lists the report / action keys from the backend registry. The Role Security
/// Management UI renders its highlight / override / grant pickers from this.
/// </summary>
public record GetReportKeyCatalogQuery : IRequest<IReadOnlyList<ReportKeyDto>>;

/// <summary>
/// Serves the static report-key registry; no database access, so the result is the same for every
/// caller and request.
/// </summary>
public class GetReportKeyCatalogQueryHandler : IRequestHandler<GetReportKeyCatalogQuery, IReadOnlyList<ReportKeyDto>>
{
    public Task<IReadOnlyList<ReportKeyDto>> Handle(GetReportKeyCatalogQuery request, CancellationToken cancellationToken)
    {
        // Materialised to a list so callers get a fixed snapshot rather than a lazy query over the
        // registry.
        IReadOnlyList<ReportKeyDto> result = ReportKeysCatalog.All
            .Select(r => new ReportKeyDto(r.Key, r.Label, r.Category, r.ServerEnforced))
            .ToList();
        return Task.FromResult(result);
    }
}

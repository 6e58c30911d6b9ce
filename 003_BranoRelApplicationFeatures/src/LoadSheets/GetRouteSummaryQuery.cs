using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.LoadSheets;

/// <summary>A company's load sheets over a period, summarised per route.
/// Non-paginated: the whole period is returned in one list.</summary>
public record GetRouteSummaryQuery(
    Guid CompanyId,
    DateOnly From,
    DateOnly To) : IRequest<IReadOnlyList<RouteSummaryRowDto>>, ICompanyScopedRequest;

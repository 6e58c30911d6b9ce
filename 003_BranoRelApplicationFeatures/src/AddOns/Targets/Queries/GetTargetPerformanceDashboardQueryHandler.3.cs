using BranoRel.Application.Features.AddOns.Targets.Dtos;

namespace BranoRel.Application.Features.AddOns.Targets.Queries;

public partial class GetTargetPerformanceDashboardQueryHandler
    : MediatR.IRequestHandler<GetTargetPerformanceDashboardQuery, TargetPerformanceDashboardDto>
{
}

using BranoRel.Application.Features.AddOns.Targets.Dtos;
using MediatR;

namespace BranoRel.Application.Features.AddOns.Targets.Queries;

public partial class GetTargetPerformanceDashboardQueryHandler : IRequestHandler<GetTargetPerformanceDashboardQuery, TargetPerformanceDashboardDto>
{
}

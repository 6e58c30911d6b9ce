using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// طلب قائمة اتصالات الفروع.
/// </summary>
public sealed record GetBranchConnectivityQuery(
    Guid CompanyId
) : IRequest<BranchConnectivitySummaryDto>, ICompanyScopedRequest;

using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// The "Branch performance" view of the Owner Dashboard for a from/to window, optionally limited
/// to a set of branches.
/// </summary>
public sealed record GetBranchPerformanceQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    List<Guid>? BranchIds = null) : IRequest<BranchPerformanceDto>, ICompanyScopedRequest;

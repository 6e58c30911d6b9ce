using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// The owner dashboard for a company, optionally limited to a date frame and a set of branches.
/// </summary>
public sealed record GetOwnerDashboardQuery(
    Guid CompanyId,
    DateOnly? AsOf = null,
    List<Guid>? BranchIds = null,
    DateOnly? From = null) : IRequest<OwnerDashboardDto>, ICompanyScopedRequest;

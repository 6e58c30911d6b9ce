/*
 * Defines a MediatR request, marked as company-scoped, that carries a company id and is answered
 * with the dashboard record below.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Branches.Queries;

// Operasyon Merkezi İzleme Paneli Sorgulaması
/// <summary>Returns operational health information for all branches of a company.</summary>
public sealed record GetBranchOperationsDashboardQuery(Guid CompanyId) : IRequest<BranchOperationsDashboardDto>, ICompanyScopedRequest;

/// <summary>
/// Holds company-wide totals (branch states, agent health tiers, pending packages, ingested
/// transactions, sync errors, schema version) alongside one health entry per branch.
/// </summary>
public record BranchOperationsDashboardDto(
    Guid CompanyId,
    int TotalRegisteredBranches,
    int ActiveBranchesCount,
    int SuspendedBranchesCount,
    int HealthyAgentsCount,
    int WarningAgentsCount,
    int CriticalAgentsCount,
    int TotalPendingMasterPackages,
    int TotalIngestedTransactions,
    int TotalSyncErrors,
    int SupportedCurrentSchemaVersion,
    IReadOnlyList<BranchOperationHealthDto> BranchHealths);

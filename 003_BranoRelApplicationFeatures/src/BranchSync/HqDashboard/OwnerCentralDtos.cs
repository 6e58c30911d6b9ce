using System.Collections.Generic;
using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>One ledger row of the owner balances grid, with its balance per branch.</summary>
public sealed record OwnerBalanceRowDto(
    System.Guid LedgerId,
    string Name,
    string GroupName,
    decimal Balance,
    IReadOnlyList<decimal> ByBranch,
    System.DateOnly? LastDate);

/// <summary>
/// The result of GetOwnerBalancesQuery. Branches gives the column order, and each row's ByBranch
/// and TotalByBranch follow it by index, so the three lists must stay the same length and order.
/// </summary>
public sealed record OwnerBalancesDto(
    string Kind,
    System.DateOnly AsOfDate,
    IReadOnlyList<BranchColumnDto> Branches,
    IReadOnlyList<OwnerBalanceRowDto> Rows,
    decimal Total,
    IReadOnlyList<decimal> TotalByBranch);

/// <summary>
/// Owner CENTRAL GRID query — per-branch running balance for a given Kind.
/// </summary>
public sealed record GetOwnerBalancesQuery(
    System.Guid CompanyId,
    string Kind,
    System.DateOnly? AsOf = null,
    List<System.Guid>? BranchIds = null) : IRequest<OwnerBalancesDto>, ICompanyScopedRequest;

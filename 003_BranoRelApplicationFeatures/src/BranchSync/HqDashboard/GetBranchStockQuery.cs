using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Cube of items-by-branch: per stock item, branch quantities side by side.
/// Company-scoped via ICompanyScopedRequest.
/// </summary>
public sealed record GetBranchStockQuery(
    Guid CompanyId,
    string? Search = null,
    bool OnlyWithStock = false,
    bool OnlyShortages = false,
    int Page = 1,
    int PageSize = 100,
    DateOnly? AsOf = null) : IRequest<BranchStockDto>, ICompanyScopedRequest;

/// <summary>
/// Result of GetBranchStockQuery. Branches fixes the column order for every item's Quantities.
/// TotalItems counts items across all pages, while Items holds only the requested page.
/// </summary>
public sealed record BranchStockDto(
    DateOnly AsOfDate,
    IReadOnlyList<BranchStockBranchDto> Branches,
    IReadOnlyList<BranchStockItemDto> Items,
    int TotalItems,
    int Page,
    int PageSize);

/// <summary>
/// One row of the cube. Quantities has one entry per branch, read by index in Branches order.
/// </summary>
public sealed record BranchStockItemDto(
    Guid StockItemId,
    string Name,
    string PartNumber,
    string GroupName,
    string Unit,
    decimal SalesRate,
    IReadOnlyList<decimal> Quantities,   // aligned with Branches
    decimal Total);                      // sum across branches

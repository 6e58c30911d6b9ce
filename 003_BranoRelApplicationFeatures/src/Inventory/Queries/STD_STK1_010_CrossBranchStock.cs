/*
 * Result shapes for a stock lookup across branches: per-branch figures are nested in a list inside
 * a per-item record that also carries network totals.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Accounting;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Queries;

/// <summary>
/// LastSyncAtUtc is nullable, so a branch summary can exist without any recorded sync time.
/// </summary>
public record BranchStockSummaryDto(
    Guid BranchId,
    string BranchCode,
    string BranchName,
    decimal StockQuantity,
    decimal InTransitQuantity,
    decimal AvailableQuantity,
    DateTimeOffset? LastSyncAtUtc,
    string Freshness,
    bool IsStale);

public record CrossBranchItemStockDto(
    Guid StockItemId,
    string ItemName,
    string ItemCode,
    string UnitSymbol,
    decimal TotalNetworkStock,
    decimal TotalInTransit,
    decimal TotalAvailable,
    List<BranchStockSummaryDto> BranchStocks);

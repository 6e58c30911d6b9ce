namespace BranoRel.Application.Features.BranchSync.NetworkStock;

/// <summary>
/// One stock item across all branches in the snapshot. <see cref="Quantities"/>
/// is a list parallel to <see cref="NetworkStockDto.Branches"/> — index N
/// holds this item's qty at the Nth branch (or 0.0 if the branch doesn't
/// stock this item). Computed totals (This Branch + Head Office, etc.)
/// are derived from this list at the call site so the row DTO stays
/// minimal and the renderer can compute what it needs.
/// </summary>
public sealed record NetworkStockRowDto(
    Guid?     StockItemId,
    string    Name,
    string?   PartNumber,
    string?   GroupName,
    string?   Unit,
    decimal   SalesRate,
    /// <summary>
    /// Quantity at the LOCAL BRANCH (this office). Drives the
    /// "SHORT AT THIS BRANCH" reorder panel and the This Branch column.
    /// </summary>
    decimal HereQuantity,
    /// <summary>
    /// Total across other branches. Excludes this branch + HQ
    /// ("ELSEWHERE excluding this branch and excluding HQ").
    /// </summary>
    decimal ElsewhereQuantity,
    /// <summary>
    /// How many other branches (non-HQ, non-this, non-zero) hold any of
    /// this item — drives the red dot indicator next to the part number
    /// (1..3 dots) on the Elsewhere Qty column.
    /// </summary>
    int       BranchesWithStock,
    List<decimal> Quantities);

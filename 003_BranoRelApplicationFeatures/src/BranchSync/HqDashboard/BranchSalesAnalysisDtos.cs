using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// One header column per branch; BranchCellDto.BranchId in rows and totals refers back to BranchId
/// here, so cells are matched by id rather than by list position.
/// </summary>
public sealed record BranchColumnDto(Guid BranchId, string BranchCode, string BranchName, bool IsHeadquarters);

/// <summary>Measure values for ONE branch within a row/total.</summary>
public sealed record BranchCellDto(Guid BranchId, decimal Quantity, decimal Value);

/// <summary>
/// One analysis row: the analysed entity, with overall TOTALS and a per-branch split.
/// </summary>
public sealed record BranchSplitRowDto(
    string Key,
    string Label,
    string? Detail,
    decimal TotalQuantity,
    decimal TotalValue,
    IReadOnlyList<BranchCellDto> Cells);

/// <summary>
/// The whole analysis: column (branch) headers, one <see cref="BranchSplitRowDto"/> per analysed
/// entity, grand totals, and per-branch column totals.
/// </summary>
public sealed record BranchSalesAnalysisDto(
    DateOnly FromDate,
    DateOnly ToDate,
    string Measure,
    string By,
    string QuantityLabel,
    IReadOnlyList<BranchColumnDto> Branches,
    IReadOnlyList<BranchSplitRowDto> Rows,
    IReadOnlyList<BranchCellDto> BranchTotals,
    decimal GrandTotalQuantity,
    decimal GrandTotalValue,
    int TotalRows,
    bool Truncated);

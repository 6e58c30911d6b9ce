/*
 * Request and result records for daily production tracking. The two commands go through MediatR
 * and carry a CompanyId as company-scoped requests. The matrix records lay out production as
 * columns of stock items against rows of dates, with totals per item and overall.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Dtos;

/// <summary>
/// Saves several items for a single date and returns a summary for that date.
/// </summary>
public record SaveDailyProductionDateCommand(Guid CompanyId, DateOnly Date, List<SaveDailyProductionDateItemInput> Items) : IRequest<DailyProductionDateSummaryDto>, ICompanyScopedRequest;

public record DailyProductionMatrixColumnDto(Guid StockItemId, string ItemName, string ShortCode, int DisplayOrder);
/// <summary>
/// Quantities are keyed by Guid, the same type as a column's StockItemId.
/// </summary>
public record DailyProductionMatrixRowDto(DateOnly Date, string DateFormatted, Dictionary<Guid, decimal> QuantitiesByItem, decimal TotalDailyProduction);

public record DailyProductionMatrixDto(
    int Year,
    int Month,
    DateOnly StartDate,
    DateOnly EndDate,
    List<DailyProductionMatrixColumnDto> Columns,
    List<DailyProductionMatrixRowDto> Rows,
    Dictionary<Guid, decimal> TotalsByItem,
    decimal GrandTotalProduction
);

public record SaveDailyProductionCellInput(DateOnly Date, Guid StockItemId, decimal QuantityProduced, string? Notes = null);
/// <summary>
/// Each cell names its own date, so one bulk command can span several dates.
/// </summary>
public record SaveDailyProductionBulkCommand(Guid CompanyId, List<SaveDailyProductionCellInput> Entries) : IRequest<bool>, ICompanyScopedRequest;

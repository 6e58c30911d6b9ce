namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Closing stock value per stock group (or one synthetic row for ungrouped stock).
/// </summary>
public sealed record StockGroupValuationDto(
    Guid? GroupId,
    string GroupName,
    decimal Value,
    int ItemCount);

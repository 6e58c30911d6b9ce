namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>One ageing bucket's (label) quantity and value for a stock item.</summary>
public record StockAgeingBucketDto(string BucketLabel, decimal Quantity, decimal Value);

/// <summary>One stock item's ageing line — its total plus a per-bucket breakdown.</summary>
public record StockAgeingLineDto(
    Guid StockItemId,
    string ItemName,
    string UnitSymbol,
    decimal TotalQuantity,
    decimal TotalValue,
    IReadOnlyList<StockAgeingBucketDto> Buckets,
    Guid? ItemGroupId,
    string? ItemGroupName);

/// <summary>The stock-ageing result — as of a date — with the bucket labels and the lines.</summary>
public record StockAgeingDto(
    DateOnly AsOfDate,
    IReadOnlyList<string> BucketLabels,
    IReadOnlyList<StockAgeingLineDto> Lines);

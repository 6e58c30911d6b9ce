namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// DTO for Top Supplier List.
/// </summary>
public record TopSupplierListDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<TopSupplierListLineDto> Lines,
    decimal TotalPurchaseValue);

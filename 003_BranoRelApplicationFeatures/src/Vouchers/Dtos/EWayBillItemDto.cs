namespace BranoRel.Application.Features.Vouchers.Dtos;

/// <summary>Item details for EWay Bill API request</summary>
public record EWayBillItemDto(
    string ProductName,
    string? HsnCode,
    decimal Quantity,
    string QtyUnit,
    decimal TaxableAmount,
    decimal CgstRate,
    decimal SgstRate,
    decimal IgstRate
);

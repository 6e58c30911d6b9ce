namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// GSTR-3B: outward supply taxable value and tax amounts.
/// </summary>
public record Gstr3bOutwardSupplyDto(
    decimal TaxableValue,
    decimal IgstAmount,
    decimal CgstAmount,
    decimal SgstAmount,
    decimal CessAmount);

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One HSN line of the GSTR-1 HSN summary.
/// </summary>
public record Gstr1HsnLineDto(
    string HsnCode,
    string Description,
    string UnitSymbol,
    string Uqc,
    decimal Quantity,
    decimal TotalValue,
    decimal TaxableValue,
    decimal RatePercent,
    decimal IgstAmount,
    decimal CgstAmount,
    decimal SgstAmount,
    decimal CessAmount = 0m);

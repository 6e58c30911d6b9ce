namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One tax-rate row within a B2B invoice: the taxable value of all
/// lines carrying this rate, and the IGST or CGST/SGST split of that value.
/// </summary>
public record GstRateSplitDto(
    decimal RatePercent,
    decimal TaxableValue,
    decimal IgstAmount,
    decimal CgstAmount,
    decimal SgstAmount);

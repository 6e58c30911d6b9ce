namespace BranoRel.Application.Features.Vouchers.Dtos;

/// <summary>Value details for e-invoice API</summary>
public record EInvoiceValDtlsDto(
    decimal AssVal,
    decimal CgstVal,
    decimal SgstVal,
    decimal IgstVal,
    decimal TotInvVal,
    decimal RndOffAmt = 0
);

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One B2B (registered-customer) invoice as it will appear on the
/// GSTR-1 portal, one per qualifying sales invoice, carrying the buyer's GSTIN.
/// </summary>
public record Gstr1B2BInvoiceDto(
    Guid VoucherId,
    string PartyGstin,
    string PartyName,
    string VoucherNumber,
    DateOnly VoucherDate,
    decimal InvoiceValue,
    string PlaceOfSupplyState,
    string PlaceOfSupplyStateCode,
    bool IsInterState,
    IReadOnlyList<GstRateSplitDto> RateSplits,
    string InvoiceType = "R");

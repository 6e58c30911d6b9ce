/*
 * Immutable positional records carrying report rows for notes, export or SEZ invoices,
 * document-series summaries and nil, exempt and non-GST supply totals; they hold data only and
 * define no behaviour.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// UrType is "B2CL" unless the caller passes another value.
/// </summary>
public record Gstr1CdnurNoteDto(
    Guid VoucherId, string VoucherNumber, DateOnly VoucherDate,
    string NoteType, decimal NoteValue,
    string PlaceOfSupplyState, string PlaceOfSupplyStateCode,
    IReadOnlyList<GstRateSplitDto> RateSplits,
    string UrType = "B2CL");
public record Gstr1ExportOrSezInvoiceDto(
    Guid VoucherId, string VoucherNumber, DateOnly VoucherDate,
    string Category, bool WithPayment, decimal InvoiceValue,
    IReadOnlyList<GstRateSplitDto> RateSplits,
    string? PartyGstin = null, string? PlaceOfSupplyStateCode = null);
/// <summary>
/// DocNum is 1 when the caller omits it.
/// </summary>
public record Gstr1DocSummaryLineDto(
    string VoucherTypeName, string FromNumber, string ToNumber,
    int TotalCount, int CancelledCount, int DocNum = 1);
public record Gstr1NilSupplyLineDto(
    string SupplyType, decimal NilRatedAmount, decimal ExemptAmount, decimal NonGstAmount);

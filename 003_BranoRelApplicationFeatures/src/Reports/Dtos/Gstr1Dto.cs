namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// GSTR-1: B2B, B2CL, B2CS, CDNR, CDNUR, exports/SEZ, nil-rated supplies, HSN summary and document summary.
/// </summary>
/// <remarks>
/// Fully structured sub-DTOs for each return table.
/// </remarks>
public record Gstr1Dto(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    string CompanyGstin,
    IReadOnlyList<Gstr1B2BInvoiceDto> B2B,
    IReadOnlyList<Gstr1B2clInvoiceDto> B2CL,
    IReadOnlyList<Gstr1B2csLineDto> B2CS,
    IReadOnlyList<Gstr1CdnrNoteDto> CDNR,
    IReadOnlyList<Gstr1DocSummaryLineDto> DocumentSummary,
    decimal TotalTaxableValue,
    decimal TotalTaxAmount,
    int InvoiceCount,
    IReadOnlyList<Gstr1ExceptionDto> Exceptions,

    // CDNUR: credit/debit notes to unregistered persons.
    IReadOnlyList<Gstr1CdnurNoteDto> CDNUR,
    // Exports and SEZ supplies, with or without IGST payment.
    IReadOnlyList<Gstr1ExportOrSezInvoiceDto> ExportsAndSez,
    // Total of nil-rated, exempt and non-GST supply values.
    decimal NilRatedSupplyValue,
    // HSN summary across all supplies.
    IReadOnlyList<Gstr1HsnLineDto>? HsnSummary = null,
    // HSN summary for B2B (registered) supplies only.
    IReadOnlyList<Gstr1HsnLineDto>? HsnB2bSummary = null,
    // HSN summary for B2C (unregistered) supplies only.
    IReadOnlyList<Gstr1HsnLineDto>? HsnB2cSummary = null,
    // Individual nil/exempt/non-GST rows behind the total.
    IReadOnlyList<Gstr1NilSupplyLineDto>? NilSupplies = null);

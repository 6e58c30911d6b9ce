namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One GSTR-1 B2CL invoice - inter-state sale to a consumer (no GSTIN) with
/// invoice value above the Rs. 2.5 lakh threshold.
/// </summary>
public record Gstr1B2clInvoiceDto(
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    decimal InvoiceValue,
    string PlaceOfSupplyState,
    string PlaceOfSupplyStateCode,
    IReadOnlyList<GstRateSplitDto> RateSplits);

/// <summary>
/// One aggregated B2CS row - either inter-state under the Rs. 2.5 lakh
/// threshold or any intra-state sale to a consumer. GSTR-1 expects rows
/// pre-aggregated by (Place of Supply, Type of Supply, Rate).
/// </summary>
public record Gstr1B2csLineDto(
    string PlaceOfSupplyState,
    string PlaceOfSupplyStateCode,
    /// <summary>true = inter-state (PoS != company state), false = intra-state</summary>
    bool IsInterState,
    decimal RatePercent,
    decimal TaxableValue,
    decimal IgstAmount,
    decimal CgstAmount,
    decimal SgstAmount);

/// <summary>
/// One GSTR-1 Credit / Debit Note (CDNR - B2B registered sub-table) - a
/// Credit Note or Debit Note issued to a GST-registered customer, with its
/// per-rate GST split. NoteType is the GSTR-1 note type code; NoteValue is
/// the note total.
/// </summary>
public record Gstr1CdnrNoteDto(
    Guid VoucherId,
    string PartyGstin,
    string PartyName,
    string VoucherNumber,
    DateOnly VoucherDate,
    string NoteType,
    decimal NoteValue,
    string PlaceOfSupplyState,
    string PlaceOfSupplyStateCode,
    bool IsInterState,
    IReadOnlyList<GstRateSplitDto> RateSplits,
    /// <summary>
    /// GSTR-1 "nt.typ" - which kind of underlying document this note
    /// amends, e.g. "R" (Regular B2B invoice) or "DE" (deemed export).
    /// Defaults to "R" for an ordinary B2B note.
    /// </summary>
    string InvoiceType = "R");

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// The result of reconciling the organisation's own inward register
/// (purchase-side credit-eligible vouchers) with the supplier-filed
/// GSTR-2B data, so a missing or duplicated invoice, or an ITC amount
/// mismatch, is caught before filing.
///
/// Matched             — same supplier, same invoice number, same ITC on both sides.
/// MismatchedAmount    — same supplier, same invoice number, but the ITC amount
///                       in the books differs from the supplier's portal filing.
/// MissingInBooks      — the supplier filed this invoice, but the books have
///                       no matching voucher.
/// MissingInPortalData — the books hold a GST-eligible voucher that the
///                       supplier has not filed.
/// TotalBooksItc / TotalPortalItc — total ITC claimed in the books and
///                       total ITC declared on the portal, side by side.
/// </summary>
public record Gstr2bReconciliationResultDto(
    IReadOnlyList<Gstr2bMatchedLineDto> Matched,
    IReadOnlyList<Gstr2bMatchedLineDto> MismatchedAmount,
    IReadOnlyList<Gstr2bMissingInBooksLineDto> MissingInBooks,
    IReadOnlyList<Gstr2bMissingInPortalLineDto> MissingInPortalData,
    decimal TotalBooksItc,
    decimal TotalPortalItc);

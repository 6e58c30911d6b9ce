namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// Result of parsing a Tally Day Book XML export. Vouchers that fail their per-item
/// validation are NOT in <see cref="Vouchers"/> — they are in
/// <see cref="Problems"/> — so a good batch is never blocked by one bad voucher.
///
/// <c>EmptyPlaceholders</c> counts voucher container elements that exist in the file
/// but carry no meaningful voucher content.
/// </summary>
public record TallyVoucherParseResult(
    IReadOnlyList<ParsedTallyVoucher> Vouchers,
    int VoucherElementsSeen,
    IReadOnlyList<TallyVoucherParseProblem> Problems,
    bool XmlComplete,
    int EmptyPlaceholders = 0);

/// <summary>One voucher that could not be parsed; the rest of the batch proceeds.</summary>
public record TallyVoucherParseProblem(
    string TallyGuid,
    string Description,
    bool TruncatedXml = false);

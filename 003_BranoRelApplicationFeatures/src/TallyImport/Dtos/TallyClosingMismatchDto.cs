namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// One ledger whose ERP closing disagrees with Tally's TBalance. <para><see cref="Kind"/>
/// separates genuine data-quality issues from tally-side noise.</para>
/// </summary>
public record TallyClosingMismatchDto(
    string Name,
    string Group,
    decimal TallyClosing,
    decimal ErpClosing,
    string Kind,
    string Reason,
    string Source = "VoucherDifference",
    int ErpVouchersEntered = 0,
    int ErpVouchersDeleted = 0,
    decimal ErpNetEffect = 0m);

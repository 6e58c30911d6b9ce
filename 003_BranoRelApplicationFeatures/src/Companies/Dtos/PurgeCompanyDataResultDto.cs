/*
 * Pairs a purge request, made of a cut-off date and a typed company name, with a result that
 * reports the removed voucher data, the updated balances and the new books start date.
 */
namespace BranoRel.Application.Features.Companies.Dtos
{
    public record PurgeCompanyDataRequestDto(
        DateOnly CutOffDate,
        string ConfirmationCompanyName);

    public record PurgeCompanyDataResultDto(
        Guid CompanyId,
        string CompanyName,
        DateOnly CutOffDate,
        int VouchersPurgedCount,
        int VoucherLinesPurgedCount,
        int VoucherItemLinesPurgedCount,
        int BillAllocationsPurgedCount,
        int LedgerBalancesUpdatedCount,
        int StockOpeningBalancesUpdatedCount,
        DateOnly NewBooksBeginningFrom,
        string Message);
}

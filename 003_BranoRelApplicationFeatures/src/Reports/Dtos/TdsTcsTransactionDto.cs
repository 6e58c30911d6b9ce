/*
 * One voucher row of a TDS/TCS report; section and rate are optional and default to null.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

public record TdsTcsTransactionDto(DateOnly VoucherDate, string VoucherNumber, string Type, string LedgerName, string DeducteeOrCollecteeName, string Pan, decimal Amount, string? Section = null, decimal? RatePercent = null);

using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// Most-recent transacted sale rate per stock item, used by the Quotation voucher
/// to surface a "Last" and "Last with this party" rate line beside Rate.
/// </summary>
public record LastSaleRateDto(
    Guid StockItemId,
    decimal? PartyRate,
    DateOnly? PartyDate,
    string PartyVoucherNumber,
    decimal? LastRate,
    DateOnly? LastDate,
    string LastVoucherNumber,
    string LastPartyName);

/// <summary>
/// Request for last sale rates of the listed stock items within CompanyId. A null PartyLedgerId
/// means no party filter, so only the overall last rate applies.
/// </summary>
public record GetLastSaleRatesQuery(
    Guid CompanyId,
    IReadOnlyList<Guid> StockItemIds,
    Guid? PartyLedgerId)
    : IRequest<IReadOnlyList<LastSaleRateDto>>,
      ICompanyScopedRequest;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Returns the journal vouchers that moved stock (in or out) for a
/// single stock item over a date range, shaped as a day-ledger grid.
///
/// Two scope filters are optional: <c>AccountGroupId</c> and
/// <c>LedgerId</c>.
/// </summary>
public record GetStockMovementVouchersQuery(
    Guid CompanyId,
    Guid StockItemId,
    DateOnly FromDate,
    DateOnly ToDate,
    bool IsInward,
    Guid? AccountGroupId = null,
    Guid? LedgerId = null
) : IRequest<StockMovementVouchersDto>, ICompanyScopedRequest;

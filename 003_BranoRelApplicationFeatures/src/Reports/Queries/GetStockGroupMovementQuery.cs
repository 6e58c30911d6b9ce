using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Stock movement per <em>stock group</em> for a company over a date range, optionally
/// narrowed to a stock group, an account group and a ledger.
/// </summary>
public record GetStockGroupMovementQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? StockGroupId = null,
    Guid? AccountGroupId = null,
    Guid? LedgerId = null) : IRequest<StockGroupMovementDto>, ICompanyScopedRequest;

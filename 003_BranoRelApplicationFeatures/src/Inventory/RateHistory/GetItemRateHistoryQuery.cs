using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Queries;
using MediatR;

namespace BranoRel.Application.Features.Inventory.RateHistory;

/// <summary>
/// Item × Party rate-trend timeseries query, scoped to a company.
/// </summary>
public sealed record GetItemRateHistoryQuery(
    Guid CompanyId,
    ItemHistoryRateSide Side,
    Guid? PartyLedgerId = null,
    DateOnly? AsOfDate = null) : IRequest<ItemRateHistoryDto>, ICompanyScopedRequest;

/*
 * Carries a party balance request for one company, where ledger id, phone and GSTIN are each
 * optional.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using MediatR;

namespace BranoRel.Application.Features.MarketSync.Queries;

public record GetMarketPartyBalanceQuery(
    Guid CompanyId,
    Guid? CustomerLedgerId = null,
    string? Phone = null,
    string? Gstin = null) : IRequest<MarketPartyBalanceDto>, ICompanyScopedRequest;

/*
 * Declares the request for a single company's market sync configuration, keyed by that company's
 * id.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using MediatR;

namespace BranoRel.Application.Features.MarketSync.Queries;

public record GetMarketSyncConfigQuery(Guid CompanyId) : IRequest<MarketSyncConfigurationDto>, ICompanyScopedRequest;

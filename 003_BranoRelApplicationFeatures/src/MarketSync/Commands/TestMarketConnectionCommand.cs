/*
 * Company-scoped request for a market connection test result; the API URL and key are optional and
 * default to null.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using MediatR;

namespace BranoRel.Application.Features.MarketSync.Commands;

public record TestMarketConnectionCommand(Guid CompanyId, string? MarketApiUrl = null, string? MarketApiKey = null) : IRequest<MarketConnectionTestResultDto>, ICompanyScopedRequest;

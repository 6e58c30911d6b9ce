/*
 * Requests an immediate market sync for one company, with the trigger type defaulting to "Manual"
 * and the module to "All".
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;

namespace BranoRel.Application.Features.MarketSync.Commands;

public record TriggerMarketSyncNowCommand(
    Guid CompanyId,
    string TriggerType = "Manual",
    string SyncModule = "All"
) : IRequest<MarketSyncExecutionResultDto>, ICompanyScopedRequest;

/*
 * Works like the backfill command, but for the Reward Points recalculation. The request's company
 * id goes to the recalculation service's Start, and the boolean it returns becomes the Started
 * flag of the result.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Loyalty.Commands;

/// <summary>Result of triggering the Reward Points recalculation.</summary>
public record StartRewardPointsRecalculationResultDto(bool Started);

public record StartRewardPointsRecalculationCommand(Guid CompanyId)
    : IRequest<StartRewardPointsRecalculationResultDto>, ICompanyScopedRequest;

/// <summary>Starts the company's Reward Points recalculation.</summary>
public class StartRewardPointsRecalculationCommandHandler
    : IRequestHandler<StartRewardPointsRecalculationCommand, StartRewardPointsRecalculationResultDto>
{
    private readonly IRewardPointsRecalculationService _recalculationService;

    public StartRewardPointsRecalculationCommandHandler(
        IRewardPointsRecalculationService recalculationService)
    {
        _recalculationService = recalculationService;
    }

    public Task<StartRewardPointsRecalculationResultDto> Handle(
        StartRewardPointsRecalculationCommand request, CancellationToken cancellationToken)
    {
        var started = _recalculationService.Start(request.CompanyId);
        // Task.FromResult gives an already completed task, so nothing is awaited and the whole
        // call finishes on the caller's thread.
        return Task.FromResult(new StartRewardPointsRecalculationResultDto(started));
    }
}

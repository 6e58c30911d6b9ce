/*
 * Turns a company-scoped request to start the Reward Points backfill into a call on the backfill
 * service, and reports whether it started. The handler calls the service synchronously and wraps
 * the result in an already completed task.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Loyalty.Commands;

/// <summary>Result of triggering the Reward Points backfill.</summary>
public record StartRewardPointsBackfillResultDto(bool Started);

public record StartRewardPointsBackfillCommand(Guid CompanyId)
    : IRequest<StartRewardPointsBackfillResultDto>, ICompanyScopedRequest;

/// <summary>Starts the company's Reward Points backfill.</summary>
public class StartRewardPointsBackfillCommandHandler
    : IRequestHandler<StartRewardPointsBackfillCommand, StartRewardPointsBackfillResultDto>
{
    private readonly IRewardPointsBackfillService _backfillService;

    public StartRewardPointsBackfillCommandHandler(
        IRewardPointsBackfillService backfillService)
    {
        _backfillService = backfillService;
    }

    public Task<StartRewardPointsBackfillResultDto> Handle(
        StartRewardPointsBackfillCommand request, CancellationToken cancellationToken)
    {
        // The flag comes straight from the service with no checks added here, so false means only
        // what Start reports.
        var started = _backfillService.Start(request.CompanyId);
        return Task.FromResult(new StartRewardPointsBackfillResultDto(started));
    }
}

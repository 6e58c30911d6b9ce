/*
 * Asks the recalculation service for the company's progress and copies it field by field into a
 * DTO. When the service returns nothing for the company, the handler builds a fixed snapshot
 * instead: HasRun false, zero counters, and null status, times and error. No database access or
 * awaiting happens here, so the result is wrapped in an already completed task.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Loyalty.Queries;

/// <summary>
/// Progress snapshot of the most recent Recalculate Loyalty Points run for
/// a company. <c>HasRun</c> is false when no progress is known for the
/// company — the client should treat that as "no recent run to report".
/// </summary>
public record RewardPointsRecalculationStatusDto(
    bool HasRun,
    RewardPointsRecalculationStatus? Status,
    int Total,
    int Processed,
    int Adjusted,
    int Unchanged,
    int Skipped,
    DateTime? StartedAtUtc,
    DateTime? CompletedAtUtc,
    string? ErrorMessage);

public record GetRewardPointsRecalculationStatusQuery(Guid CompanyId) : IRequest<RewardPointsRecalculationStatusDto>, ICompanyScopedRequest;

public class GetRewardPointsRecalculationStatusQueryHandler : IRequestHandler<GetRewardPointsRecalculationStatusQuery, RewardPointsRecalculationStatusDto>
{
    private readonly IRewardPointsRecalculationService _recalculationService;

    public GetRewardPointsRecalculationStatusQueryHandler(IRewardPointsRecalculationService recalculationService)
    {
        _recalculationService = recalculationService;
    }

    /// <summary>
    /// Runs synchronously: Task.FromResult hands back a finished task, and the cancellation token
    /// is never consulted.
    /// </summary>
    public Task<RewardPointsRecalculationStatusDto> Handle(GetRewardPointsRecalculationStatusQuery request, CancellationToken cancellationToken)
    {
        var progress = _recalculationService.GetProgress(request.CompanyId);
        // Null progress becomes the empty snapshot, so callers always receive a DTO rather than
        // null. Those zeros mean nothing is known, not that a run processed zero records.
        if (progress is null)
        {
            return Task.FromResult(new RewardPointsRecalculationStatusDto(
                HasRun: false, Status: null, Total: 0, Processed: 0, Adjusted: 0,
                Unchanged: 0, Skipped: 0, StartedAtUtc: null, CompletedAtUtc: null, ErrorMessage: null));
        }

        // Values pass through unchanged. Whatever Status, counters, timestamps and ErrorMessage
        // the service reports are exposed as they are, with HasRun set to true.
        return Task.FromResult(new RewardPointsRecalculationStatusDto(
            HasRun: true, progress.Status, progress.Total, progress.Processed, progress.Adjusted,
            progress.Unchanged, progress.Skipped, progress.StartedAtUtc, progress.CompletedAtUtc, progress.ErrorMessage));
    }
}

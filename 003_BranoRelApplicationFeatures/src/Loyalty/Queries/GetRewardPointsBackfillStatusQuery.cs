using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.Loyalty.Queries;

// Polling endpoint for the loyalty backfill. Returns the
// RewardPointsBackfillProgress snapshot so the "Run Loyalty Backfill"
// screen can show live progress.
public record GetRewardPointsBackfillStatusQuery(
    Guid CompanyId) : IRequest<RewardPointsBackfillStatusDto>, ICompanyScopedRequest;

/// <summary>
/// Counts mirror the progress snapshot as stored; nothing here checks that Processed stays within
/// Total or that Accrued plus Skipped adds up.
/// </summary>
public record RewardPointsBackfillStatusDto(
    // False when no backfill has ever been triggered —
    // distinct fields so the UI can hide the progress card until needed.
    bool HasRun,
    RewardPointsBackfillStatus? Status,
    bool IsEnabled,
    int Total,
    int Processed,
    int Accrued,
    int Skipped,
    DateTime? StartedAtUtc,
    DateTime? CompletedAtUtc,
    string? ErrorMessage);

public class GetRewardPointsBackfillStatusQueryHandler
    : IRequestHandler<GetRewardPointsBackfillStatusQuery, RewardPointsBackfillStatusDto>
{
    private readonly IRewardPointsBackfillService _backfillService;

    public GetRewardPointsBackfillStatusQueryHandler(IRewardPointsBackfillService backfillService)
    {
        _backfillService = backfillService;
    }

    public Task<RewardPointsBackfillStatusDto> Handle(
        GetRewardPointsBackfillStatusQuery request,
        CancellationToken cancellationToken)
    {
        // The snapshot is read per company, so a run started for one company never shows up in
        // another company's status.
        var snapshot = _backfillService.GetProgress(request.CompanyId);
        if (snapshot is null)
        {
            // Never-run: return an empty shape so the UI's polling loop
            // doesn't have to special-case a 404 from every fresh load.
            // IsEnabled is reported as true so a fresh screen shows "enabled".
            return Task.FromResult(new RewardPointsBackfillStatusDto(
                HasRun: false,
                Status: null,
                IsEnabled: true,
                Total: 0,
                Processed: 0,
                Accrued: 0,
                Skipped: 0,
                StartedAtUtc: null,
                CompletedAtUtc: null,
                ErrorMessage: null));
        }

        // Once a run exists, IsEnabled comes from the snapshot and may be false, unlike the
        // constant true of the never-run shape.
        return Task.FromResult(new RewardPointsBackfillStatusDto(
            HasRun: true,
            Status: snapshot.Status,
            IsEnabled: snapshot.IsEnabled,
            Total: snapshot.Total,
            Processed: snapshot.Processed,
            Accrued: snapshot.Accrued,
            Skipped: snapshot.Skipped,
            StartedAtUtc: snapshot.StartedAtUtc,
            CompletedAtUtc: snapshot.CompletedAtUtc,
            ErrorMessage: snapshot.ErrorMessage));
    }
}

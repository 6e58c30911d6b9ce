/*
 * Starts a reward points backfill for one company, returning a bool, and reports that company's
 * progress.
 */
namespace BranoRel.Application.Common.Interfaces;

public interface IRewardPointsBackfillService
{
    bool Start(Guid companyId);
    RewardPointsBackfillProgress GetProgress(Guid companyId);
}

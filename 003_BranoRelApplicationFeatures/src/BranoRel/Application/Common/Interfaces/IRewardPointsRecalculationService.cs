/*
 * Starts a reward points recalculation for one company, returning a bool, and reports that
 * company's progress.
 */
namespace BranoRel.Application.Common.Interfaces;

public interface IRewardPointsRecalculationService
{
    bool Start(Guid companyId);
    RewardPointsRecalculationProgress GetProgress(Guid companyId);
}

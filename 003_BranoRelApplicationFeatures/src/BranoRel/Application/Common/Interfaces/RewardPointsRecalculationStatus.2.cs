/*
 * Recalculation job states; values start at 1, so zero matches none.
 */
namespace BranoRel.Application.Common.Interfaces;

public enum RewardPointsRecalculationStatus
{
    Running = 1,
    Completed = 2,
    Failed = 3,
}

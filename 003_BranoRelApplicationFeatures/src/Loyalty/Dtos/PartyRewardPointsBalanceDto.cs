/*
 * Pairs a points balance and history list with redemption rupees-per-point, minimum redeemable
 * points and slabs.
 */
namespace BranoRel.Application.Features.Loyalty.Dtos;

public record PartyRewardPointsBalanceDto(
    int Balance,
    IReadOnlyList<PartyRewardPointsHistoryEntryDto> History,
    decimal RedemptionRupeesPerPoint,
    int MinRedeemablePoints,
    IReadOnlyList<RewardPointsRedemptionSlabDto> RedemptionSlabs);

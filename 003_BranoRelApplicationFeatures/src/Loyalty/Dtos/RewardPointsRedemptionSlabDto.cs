namespace BranoRel.Application.Features.Loyalty.Dtos;

/// <summary>
/// One redemption slab: from <see cref="MinPoints"/> points upwards, each point is worth
/// <see cref="RupeesPerPoint"/> rupees.
/// </summary>
public record RewardPointsRedemptionSlabDto(
    Guid Id,
    int MinPoints,
    decimal RupeesPerPoint);

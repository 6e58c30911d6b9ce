namespace BranoRel.Application.Features.SupplierSchemes;

/// <summary>Where the current window stands for one scheme.</summary>
public sealed record SchemeWindowDto(
    DateOnly From, DateOnly To, string Label,
    string Status,
    decimal Achieved,
    int ReachedSlab, string ReachedReward,
    decimal? NextTarget, string? NextReward,
    decimal Shortfall,
    int DaysLeft, decimal NeededPerDay, decimal Projected, string ProjectedReward,
    decimal PercentOfNext);

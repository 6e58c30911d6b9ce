using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Vocabulary of <see cref="InventoryPerformanceRow.VelocityClass"/> — plain
/// strings on the DTO, these are the only legal spellings.
/// </summary>
public static class MovementClasses
{
    /// <summary>
    /// Non-moving is the only spelling with a hyphen and a space, so it must be matched exactly as
    /// written.
    /// </summary>
    public const string Fast = "Fast";
    public const string Medium = "Medium";
    public const string Slow = "Slow";
    public const string NonMoving = "Non-moving";
}

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>Small cross-cutting helpers used by BranchSalesPulse handlers.</summary>
internal static class BranchSalesPulseHelpers
{
    /// <summary>Today in India's calendar date (used for the live-payments tab default).</summary>
    public static DateOnly Today() => GetBranchSalesPulseQueryHandler.IndiaToday();
}

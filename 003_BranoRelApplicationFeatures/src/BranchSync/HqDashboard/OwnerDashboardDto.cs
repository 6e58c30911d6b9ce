namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Read model for the Owner dashboard overlay (IA0018FD / IA0016, Section 3).
/// Everything in here is BranchId == null = the whole company rolled up, or,
/// where a periodic/per-branch breakdown is what the client asked for, a
/// dedicated list field.
/// Period columns are presented deliberately lowest→highest
/// (Today/Yesterday → MTD → YTD → Last Year), so each one can be compared
/// against the one that comes after it in the same sequence.
/// OwnerPeriodDto is defined once in HqDashboardDto.cs and reused here.
/// </summary>
public sealed record OwnerDashboardDto(
    string CompanyName,
    DateOnly AsOfDate,
    IReadOnlyList<BranchColumnDto> Branches,
    IReadOnlyList<OwnerPeriodDto> Periods,
    /// <summary>Whole company rolled up — the headline cash position and stock value. BranchId == null.</summary>
    OwnerPositionDto Position,
    /// <summary>One entry per branch, in the same order as Branches — needed for the cash position by branch and the branch detail panel.</summary>
    IReadOnlyList<OwnerPositionDto> PositionByBranch,
    OwnerMonthEndDto MonthEnd,
    /// <summary>One entry per branch, in the same order as Branches.</summary>
    IReadOnlyList<OwnerMonthEndDto> MonthEndByBranch,
    /// <summary>Optional — null when the caller didn't compute the overdue
    /// debts. See OwnerBadDebtsDto.</summary>
    OwnerBadDebtsDto? BadDebts,
    /// <summary>What "Stock Value" means here, stated on the dashboard so that figure is always read the right way.</summary>
    string StockValueBasis,
    /// <summary>Staleness per branch — one entry per Branches[i], index-aligned.
    /// Optional/null when a caller doesn't supply it. See OwnerBranchStatusDto.</summary>
    IReadOnlyList<OwnerBranchStatusDto>? BranchStatus = null);

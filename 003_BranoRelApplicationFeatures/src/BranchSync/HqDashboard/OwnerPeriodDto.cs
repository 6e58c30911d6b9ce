using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.BranchSync.HqDashboard
{
    /// <summary>One time window's figures — the whole book folded plus one
    /// line per branch.</summary>
    public sealed record OwnerPeriodDto(
        string Key, string Label, DateOnly FromDate, DateOnly ToDate,
        OwnerFiguresDto Total,
        IReadOnlyList<OwnerFiguresDto> Branches);
}

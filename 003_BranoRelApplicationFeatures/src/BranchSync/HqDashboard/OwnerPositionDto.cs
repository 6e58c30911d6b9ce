using System;

namespace BranoRel.Application.Features.BranchSync.HqDashboard
{
    /// <summary>OWNER VIEW — the company's position today.</summary>
    public sealed record OwnerPositionDto(
        Guid? BranchId,
        decimal StockValue, decimal Receivables, decimal Payables,
        decimal Cash, decimal Bank,
        decimal FundsAvailable, decimal NetWorkingCapital);
}

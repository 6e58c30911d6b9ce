namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Overdue debts that deserve the owner's attention — those outstanding at
/// least DaysThreshold days and at least MinAmount in value.
/// Optional: appears in OwnerDashboardDto as null when unset.
/// DaysThreshold and MinAmount ride along with Count and Amount because they
/// are the criteria used, so the dashboard can present them together.
/// </summary>
public sealed record OwnerBadDebtsDto(
    int Count,
    decimal Amount,
    int DaysThreshold,
    decimal MinAmount);

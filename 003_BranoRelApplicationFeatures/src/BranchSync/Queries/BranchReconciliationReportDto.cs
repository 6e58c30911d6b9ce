namespace BranoRel.Application.Features.BranchSync.Queries;

/// <summary>
/// Branch reconciliation roll-up — total envelopes ingested from a branch
/// versus total vouchers consolidated to central, plus the gap.
/// </summary>
public record BranchReconciliationReportDto(
    Guid BranchId,
    string BranchCode,
    string BranchName,
    int TotalIngestedEnvelopes,
    int TotalConsolidatedVouchers,
    int PendingEnvelopes,
    DateTimeOffset? LastSyncAtUtc,
    bool IsInSync,
    // Failed envelope count.
    int FailedEnvelopes = 0,
    // Structured issue codes and messages for why this branch is out of sync.
    IReadOnlyList<BranchSyncIssueDto>? Issues = null);

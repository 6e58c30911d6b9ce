using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// MarketConnect sync history log for a company: what started a run, which module, which way and
/// how it ended.
/// </summary>
public class MarketSyncLog : BaseEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string TriggerType { get; private set; } = null!;
    public string SyncModule { get; private set; } = null!;
    public string Direction { get; private set; } = null!;
    public DateTime StartTime { get; private set; }
    public DateTime? EndTime { get; private set; }

    /// <summary>A log starts as "Running" and changes only through Complete.</summary>
    public string Status { get; private set; } = "Running";
    public int RecordsProcessed { get; private set; }
    public int RecordsSucceeded { get; private set; }
    public int RecordsFailed { get; private set; }
    public string? ErrorMessage { get; private set; }
    public string? DetailsJson { get; private set; }

    private MarketSyncLog() { } // EF Core

    public MarketSyncLog(Guid companyId, string triggerType, string syncModule, string direction)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        TriggerType = Guard.AgainstNullOrWhiteSpace(triggerType, nameof(triggerType));
        SyncModule = Guard.AgainstNullOrWhiteSpace(syncModule, nameof(syncModule));
        Direction = Guard.AgainstNullOrWhiteSpace(direction, nameof(direction));
        StartTime = DateTime.UtcNow;
        Status = "Running";
    }

    /// <summary>Ends the run: every value is replaced, including DetailsJson with null.</summary>
    public void Complete(string status, int totalProcessed, int totalSucceeded, int totalFailed,
                         string? errorMessage = null, string? detailsJson = null)
    {
        EndTime = DateTime.UtcNow;
        Status = status;
        RecordsProcessed = totalProcessed;
        RecordsSucceeded = totalSucceeded;
        RecordsFailed = totalFailed;
        ErrorMessage = errorMessage;
        DetailsJson = detailsJson;
    }
}

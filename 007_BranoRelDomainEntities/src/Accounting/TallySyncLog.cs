/*
 * Records one Tally sync run for a company: the constructor opens it as "Running" with a UTC start
 * time, UpdateProgress may overwrite the running counts after each batch, and Complete stamps the
 * end time and final status.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// Tally bridge sync history log for a company.
/// </summary>
public class TallySyncLog : BaseEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }

    public string TriggerType { get; private set; } = "Scheduled";

    public string SyncType { get; private set; } = "Full";

    public DateTime StartTime { get; private set; } = DateTime.UtcNow;

    public DateTime? EndTime { get; private set; }

    public string Status { get; private set; } = "Running";

    public int MastersCreated { get; private set; }

    public int MastersSkipped { get; private set; }

    public int VouchersCreated { get; private set; }

    public int VouchersSkipped { get; private set; }

    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// Masters/vouchers caught by this import grouped as JSON:
    /// {"masters":{"Ledger":{"count":3,"names":[...]},...},
    ///  "vouchers":{"Sales":{"count":12,"details":[{"number","partyName","amount","date"}...]}}}
    /// </summary>
    public string? DetailsJson { get; private set; }

    private TallySyncLog() { } // EF Core

    public TallySyncLog(Guid companyId, string triggerType, string syncType)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        // Blank trigger or sync types fall back to the same defaults the property initialisers
        // use, so a row never stores an empty label.
        TriggerType = string.IsNullOrWhiteSpace(triggerType) ? "Scheduled" : triggerType.Trim();
        SyncType = string.IsNullOrWhiteSpace(syncType) ? "Full" : syncType.Trim();
        StartTime = DateTime.UtcNow;
        Status = "Running";
    }

    public void Complete(
        string status,
        int mastersCreated,
        int mastersSkipped,
        int vouchersCreated,
        int vouchersSkipped,
        string? errorMessage = null,
        string? detailsJson = null)
    {
        EndTime = DateTime.UtcNow;
        Status = status;
        MastersCreated = mastersCreated;
        MastersSkipped = mastersSkipped;
        VouchersCreated = vouchersCreated;
        VouchersSkipped = vouchersSkipped;
        // Unlike UpdateProgress, Complete assigns the error and the details unconditionally, so
        // passing null here clears any details stored by an earlier progress update.
        ErrorMessage = errorMessage;
        DetailsJson = detailsJson;
    }
    
    /// <summary>
    /// Update sync progress after each batch completes
    /// </summary>
    public void UpdateProgress(
        int mastersCreated,
        int mastersSkipped,
        int vouchersCreated,
        int vouchersSkipped,
        string? detailsJson = null)
    {
        // The counts are replaced, not added to, so the caller passes running totals; passing only
        // one batch's numbers would lose the earlier batches.
        MastersCreated = mastersCreated;
        MastersSkipped = mastersSkipped;
        VouchersCreated = vouchersCreated;
        VouchersSkipped = vouchersSkipped;
        // A null details argument keeps the last stored JSON, letting a batch update the counts
        // without rebuilding the details.
        if (detailsJson != null)
        {
            DetailsJson = detailsJson;
        }
    }
}

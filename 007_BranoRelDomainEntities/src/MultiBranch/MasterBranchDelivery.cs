/*
 * Tracks delivery of one distribution package to one branch, starting Pending and moving to
 * Delivered, Acknowledged or Failed. Each Mark method sets its status without checking the current
 * one and takes any timestamp from the caller, so the order of calls is up to the caller.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;

namespace BranoRel.Domain.Entities.MultiBranch;

public class MasterBranchDelivery : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid PackageId { get; private set; }
    public MasterDistributionPackage? Package { get; private set; }
    public Guid BranchId { get; private set; }
    public Branch? Branch { get; private set; }
    public MasterDeliveryStatus Status { get; private set; }
    public DateTimeOffset? DeliveredAtUtc { get; private set; }
    public DateTimeOffset? AcknowledgedAtUtc { get; private set; }
    public string? ErrorMessage { get; private set; }

    private MasterBranchDelivery() { }

    public static MasterBranchDelivery Create(Guid companyId, Guid packageId, Guid branchId)
    {
        return new MasterBranchDelivery
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            PackageId = packageId,
            BranchId = branchId,
            Status = MasterDeliveryStatus.Pending
        };
    }

    public void MarkDelivered(DateTimeOffset deliveredAtUtc)
    {
        Status = MasterDeliveryStatus.Delivered;
        DeliveredAtUtc = deliveredAtUtc;
    }

    /// <summary>
    /// Clears any earlier failure message, whereas MarkDelivered leaves one in place.
    /// </summary>
    public void MarkAcknowledged(DateTimeOffset acknowledgedAtUtc)
    {
        Status = MasterDeliveryStatus.Acknowledged;
        AcknowledgedAtUtc = acknowledgedAtUtc;
        ErrorMessage = null;
    }

    /// <summary>
    /// Earlier delivery and acknowledgement times are kept; only status and message change.
    /// </summary>
    public void MarkFailed(string errorMessage)
    {
        Status = MasterDeliveryStatus.Failed;
        ErrorMessage = errorMessage;
    }
}

/*
 * Holds one numbered package of master data as a JSON payload with an optional SHA-256 checksum,
 * optionally aimed at one branch, and exposes its per-branch delivery records. A package starts in
 * Draft, and Publish and MarkSuperseded set their status without checking the current one.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

public class MasterDistributionPackage : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public long PackageNumber { get; private set; }
    public Guid? TargetBranchId { get; private set; }
    public string Title { get; private set; } = null!;
    public MasterPackageStatus Status { get; private set; }
    public DateTimeOffset? PublishedAtUtc { get; private set; }

    public string PayloadJson { get; private set; } = null!;
    public string? ChecksumSha256 { get; private set; }

    private readonly List<MasterBranchDelivery> _deliveries = new();
    /// <summary>
    /// AsReadOnly wraps the private list, so readers see its current contents but cannot add or
    /// remove items.
    /// </summary>
    public IReadOnlyCollection<MasterBranchDelivery> Deliveries => _deliveries.AsReadOnly();

    private MasterDistributionPackage() { }

    public static MasterDistributionPackage Create(
        Guid companyId,
        long packageNumber,
        string title,
        string payloadJson,
        string? checksumSha256,
        Guid? targetBranchId = null)
    {
        Guard.AgainstNullOrWhiteSpace(title, nameof(title));
        Guard.AgainstNullOrWhiteSpace(payloadJson, nameof(payloadJson));

        // Only the title is trimmed; the payload is stored as given, so a checksum computed over
        // the exact text still corresponds to it.
        return new MasterDistributionPackage
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            PackageNumber = packageNumber,
            Title = title.Trim(),
            PayloadJson = payloadJson,
            ChecksumSha256 = checksumSha256,
            TargetBranchId = targetBranchId,
            Status = MasterPackageStatus.Draft
        };
    }

    public void Publish(DateTimeOffset publishedAtUtc)
    {
        Status = MasterPackageStatus.Published;
        PublishedAtUtc = publishedAtUtc;
    }

    public void MarkSuperseded()
    {
        Status = MasterPackageStatus.Superseded;
    }
}

using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

/// <summary>
/// HQ-side delivery feed — one row per voucher delivered to a branch over the sync
/// protocol, tracking its delivery and the branch's ack.
/// </summary>
public class HqBranchVoucher : BaseAuditableEntity, ICompanyScoped
{
    public const string Pending = "Pending";
    public const string Delivered = "Delivered";
    public const string Applied = "Applied";
    public const string Failed = "Failed";

    public Guid CompanyId { get; private set; }

    public Guid BranchId { get; private set; }

    public Guid VoucherId { get; private set; }

    public string VoucherNumber { get; private set; } = null!;
    public string? VoucherTypeName { get; private set; }
    public DateOnly VoucherDate { get; private set; }
    public decimal Amount { get; private set; }

    /// <summary>The serialized voucher as the exact JSON string captured at save time,
    /// delivered verbatim to the branch.</summary>
    public string PayloadJson { get; private set; } = null!;

    public string ChecksumSha256 { get; private set; } = null!;
    public int Revision { get; private set; }
    public string Status { get; private set; } = Pending;
    public int Attempts { get; private set; }
    public string? LastError { get; private set; }
    public DateTimeOffset? DeliveredAtUtc { get; private set; }
    public DateTimeOffset? AppliedAtUtc { get; private set; }

    public string? BranchVoucherNumber { get; private set; }

    private HqBranchVoucher()
    {
    }

    public static HqBranchVoucher Create(
        Guid companyId,
        Guid branchId,
        Guid voucherId,
        string voucherNumber,
        string? voucherTypeName,
        DateOnly voucherDate,
        decimal amount,
        string payloadJson,
        string checksum)
    {
        return new HqBranchVoucher
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            BranchId = branchId,
            VoucherId = voucherId,
            VoucherNumber = voucherNumber,
            VoucherTypeName = voucherTypeName,
            VoucherDate = voucherDate,
            Amount = amount,
            PayloadJson = payloadJson,
            ChecksumSha256 = checksum,
            Revision = 1,
            Status = Pending
        };
    }

    /// <summary>Replaces the mirrored voucher wholesale: the revision bumps and
    /// delivery starts over.</summary>
    public void Resend(string voucherNumber, string? voucherTypeName, DateOnly voucherDate, decimal amount, string payloadJson, string checksum)
    {
        VoucherNumber = voucherNumber;
        VoucherTypeName = voucherTypeName;
        VoucherDate = voucherDate;
        Amount = amount;
        PayloadJson = payloadJson;
        ChecksumSha256 = checksum;
        // Increasing the revision makes any ack still on its way for the old payload stale, so
        // Report ignores it.
        Revision++;
        Status = Pending;
        LastError = null;
        // AppliedAtUtc, BranchVoucherNumber and Attempts are kept from the earlier revision until
        // a new ack replaces them.
        DeliveredAtUtc = null;
    }

    public void MarkDelivered(DateTimeOffset now)
    {
        // Only Pending moves to Delivered; a late MarkDelivered never moves an Applied or Failed
        // row backwards.
        if (Status == Pending)
        {
            Status = Delivered;
        }

        // The first delivery time is kept when the row is delivered again.
        DeliveredAtUtc ??= now;
    }

    /// <summary>Applies a branch ack: stale revisions are ignored, currents resolve as
    /// applied/failed.</summary>
    public bool Report(int revision, bool success, string? error, string? branchVoucherNumber, DateTimeOffset now)
    {
        // A stale ack returns false and changes nothing, not even Attempts.
        if (revision != Revision)
        {
            return false;
        }

        // Attempts counts acks for the current revision, success or failure, and is never reset on
        // Resend or Retry.
        Attempts++;
        if (success)
        {
            Status = Applied;
            AppliedAtUtc = now;
            LastError = null;
            // The branch reports the number it posted this voucher under; without one,
            // the delivered number stands.
            BranchVoucherNumber = string.IsNullOrWhiteSpace(branchVoucherNumber) ? VoucherNumber : branchVoucherNumber.Trim();
        }
        else
        {
            Status = Failed;
            LastError = string.IsNullOrWhiteSpace(error) ? "The branch could not post this voucher." : error.Trim();
            if (LastError.Length > 2000)
            {
                // Long branch errors are cut to 2000 characters after trimming.
                LastError = LastError[..2000];
            }
        }

        return true;
    }

    /// <summary>
    /// Puts a failed row back to pending so it is delivered again; no-op otherwise.
    /// </summary>
    public void Retry()
    {
        if (Status != Failed)
        {
            return;
        }

        // LastError and Revision are kept, so the retry sends the same payload and the last error
        // stays visible until the next ack.
        Status = Pending;
        DeliveredAtUtc = null;
    }
}

/// <summary>Links an HQ user to the matching local user.</summary>
public class HqManagedUser : BaseEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid HqUserId { get; private set; }
    public Guid LocalUserId { get; private set; }

    private HqManagedUser()
    {
    }

    public static HqManagedUser Create(Guid companyId, Guid hqUserId, Guid localUserId)
    {
        return new HqManagedUser
        {
            CompanyId = NotEmpty(companyId, nameof(companyId)),
            HqUserId = NotEmpty(hqUserId, nameof(hqUserId)),
            LocalUserId = NotEmpty(localUserId, nameof(localUserId)),
        };
    }

    /// <summary>
    /// Empty ids are rejected; this method checks nothing else, such as duplicate links.
    /// </summary>
    private static Guid NotEmpty(Guid value, string name)
    {
        if (value != Guid.Empty)
        {
            return value;
        }

        throw new ArgumentException($"{name} is required.", name);
    }
}

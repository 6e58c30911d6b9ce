/*
 * Stages a voucher arriving from another source, by default 'HQ', until it is saved as an ERP
 * voucher or discarded. It starts Pending with its import time, and MarkSaved and Discard each
 * stamp a completion time. Both refuse a voucher already Saved, so one reference cannot be saved
 * twice or discarded after saving, while a Discarded voucher can still be saved later.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

public class SyncInboxVoucher : BaseEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }

    public string ReferenceNumber { get; private set; } = null!;
    public string Kind { get; private set; } = null!;
    public Guid? ExternalId { get; private set; }
    public string SourceName { get; private set; } = null!;
    public DateOnly DocumentDate { get; private set; }
    public string? Narration { get; private set; }
    public string LinesJson { get; private set; } = null!;
    public decimal TotalAmount { get; private set; }

    public SyncInboxStatus Status { get; private set; }

    public DateTimeOffset ImportedAtUtc { get; private set; }
    public DateTimeOffset? CompletedAtUtc { get; private set; }

    public Guid? ErpVoucherId { get; private set; }
    public string? ErpVoucherNumber { get; private set; }

    private SyncInboxVoucher() { }

    public static SyncInboxVoucher Create(
        Guid companyId,
        string referenceNumber,
        string kind,
        Guid? externalId,
        string sourceName,
        DateOnly documentDate,
        string? narration,
        string linesJson,
        decimal totalAmount)
    {
        // Reference number, kind and source are trimmed, so ' INV-7 ' is stored as 'INV-7', and a
        // null or blank source becomes 'HQ'. Lines and total are taken as given and not compared
        // with each other.
        return new SyncInboxVoucher
        {
            Id = Guid.NewGuid(),
            CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId)),
            ReferenceNumber = Guard.AgainstNullOrWhiteSpace(referenceNumber, nameof(referenceNumber)).Trim(),
            Kind = Guard.AgainstNullOrWhiteSpace(kind, nameof(kind)).Trim(),
            ExternalId = externalId,
            SourceName = string.IsNullOrWhiteSpace(sourceName) ? "HQ" : sourceName.Trim(),
            DocumentDate = documentDate,
            Narration = narration,
            LinesJson = Guard.AgainstNullOrWhiteSpace(linesJson, nameof(linesJson)),
            TotalAmount = totalAmount,
            Status = SyncInboxStatus.Pending,
            ImportedAtUtc = DateTimeOffset.UtcNow
        };
    }

    public void MarkSaved(Guid erpVoucherId, string erpVoucherNumber)
    {
        // The message includes the existing ERP number, so a repeat save reports which voucher
        // already holds this reference.
        if (Status == SyncInboxStatus.Saved)
            throw new InvalidOperationException($"Reference {ReferenceNumber} was already saved as voucher {ErpVoucherNumber}.");
        Status = SyncInboxStatus.Saved;
        ErpVoucherId = erpVoucherId;
        ErpVoucherNumber = erpVoucherNumber;
        CompletedAtUtc = DateTimeOffset.UtcNow;
    }

    public void Discard()
    {
        if (Status == SyncInboxStatus.Saved)
            throw new InvalidOperationException($"Reference {ReferenceNumber} is already saved as voucher {ErpVoucherNumber} and cannot be discarded.");
        // Leaves ErpVoucherId and ErpVoucherNumber as they were.
        Status = SyncInboxStatus.Discarded;
        CompletedAtUtc = DateTimeOffset.UtcNow;
    }
}

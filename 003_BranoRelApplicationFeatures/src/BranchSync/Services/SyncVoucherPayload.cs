using System.Text.Json;
using System.Text.Json.Serialization;
using BranoRel.Domain.Entities;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>
/// The compact, versioned, wire-safe record of one voucher — what crosses the
/// branch→head boundary instead of the raw table rows.
/// </summary>
public sealed record SyncVoucherPayload
{
    /// <summary>
    /// Envelope version.
    /// </summary>
    public const int CurrentSchema = 2;

    /// <summary>
    /// Set by the sender; compare against CurrentSchema when reading, since this type does not
    /// check it and a default-constructed payload reads as 0.
    /// </summary>
    public int Schema { get; init; }

    /// <summary>The voucher's GUID — the natural key crossing the wire.</summary>
    public Guid VoucherId { get; init; }

    /// <summary>Branch-minted idempotency key, carried through verbatim.</summary>
    public Guid IdempotencyKey { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so a payload missing this field still deserializes to a
    /// non-null string.
    /// </summary>
    public string VoucherNumber { get; init; } = string.Empty;

    public DateOnly VoucherDate { get; init; }

    /// <summary>
    /// The voucher type's name.
    /// </summary>
    public string VoucherTypeName { get; init; } = string.Empty;

    /// <summary>
    /// The voucher type's semantic category.
    /// </summary>
    public VoucherCategory Category { get; init; }

    /// <summary>
    /// Travels alongside IsDeleted; a cancelled voucher may show both, so readers should check
    /// IsDeleted first.
    /// </summary>
    public VoucherStatus Status { get; init; }

    /// <summary>True when the voucher was soft-deleted or cancelled on the branch.</summary>
    public bool IsDeleted { get; init; }

    public string? ReferenceNumber { get; init; }

    public string? Narration { get; init; }

    /// <summary>
    /// The party (debtor/creditor) ledger name the party block was built against.
    /// Null when the voucher has no party side.
    /// </summary>
    public string? PartyLedgerName { get; init; }

    /// <summary>
    /// Can be null even when PartyLedgerName is set; the two are separate init properties and
    /// nothing here ties them together.
    /// </summary>
    public SyncPartyDetails? Party { get; init; }

    /// <summary>Ledger (accounting) lines, in capture order.</summary>
    public List<SyncLedgerLine> Lines { get; init; } = new();

    /// <summary>
    /// Inventory lines, in capture order.
    /// </summary>
    public List<SyncItemLine> ItemLines { get; init; } = new();

    /// <summary>The IRN/EWB details, carried inside the envelope.</summary>
    public required SyncStatutoryDetails Statutory { get; init; }
}

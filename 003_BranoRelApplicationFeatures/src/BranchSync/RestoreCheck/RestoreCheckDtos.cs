namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>
/// Per-tenant restore watermark as seen by the cloud. Drives the
/// cold-start, gap, and out-of-order decisions in the restore worker.
/// </summary>
/// <param name="LatestEventId">SourceEventId of the most recently received FinanceEvent, or <c>null</c> for a never-restored branch.</param>
/// <param name="LatestReceivedAtUtc">Server arrival time (<c>FinanceEvent.ReceivedAt</c>). Distinct from <c>OccurredAt</c>, which is the ORIGINAL event timestamp and stays frozen on archive replays — useful for future archive worker, but not for restore convergence.</param>
/// <param name="LatestSequence">Branch-local monotonic sequence — primary ordering key for the restore walker.</param>
public record RestoreWatermarkDto(
    Guid? LatestEventId,
    DateTimeOffset? LatestReceivedAtUtc,
    long LatestSequence);

/// <summary>
/// One row of the cloud's restore manifest. Mirrors <c>FinanceEvent</c>'s
/// restore-relevant fields plus convenience extractions so workers can compare
/// header state without parsing the entire payload.
/// </summary>
/// <param name="VoucherId">Business identity (stable across edits/delete-restore).</param>
/// <param name="Sequence">Branch-local monotonic position in the journal.</param>
/// <param name="SourceEventId">Per-event idempotency key for this snapshot.</param>
/// <param name="ReceivedAtUtc">Server arrival time (<c>FinanceEvent.ReceivedAt</c>) — distinct from voucher <c>OccurredAt</c>, which is the ORIGINAL voucher event timestamp. Used as the restore convergence watermark; <c>OccurredAt</c> is NOT — it stays frozen on archive replays.</param>
/// <param name="IsDeleted">True when the snapshot represents a cancelled voucher. Drives the offline-applier soft-delete path.</param>
/// <param name="VoucherTypeName">Cloud-known type display name (e.g. "Sales", "Receipt"). Authoritative type resolution falls back to BranchVoucherTypeMapping via (BranchId, SourceVoucherTypeId).</param>
/// <param name="VoucherNumber">Business voucher number (per branch, per type). Used by the offline applier when no BranchVoucherNumberSeries record exists yet.</param>
/// <param name="VoucherDate">FinanceVoucher.Date — the actual accounting/business date the voucher is dated, distinct from <c>OccurredAt</c> (when the event was emitted). Offline applier uses this for FiscalYear resolution.</param>
/// <param name="DebitTotal">Sum of line debits as recorded on the parent for reconciliation diagnostics.</param>
/// <param name="Fingerprint">Per-voucher content hash for sanity checks; the actual idempotency anchor is the (BranchId, VoucherId) pair on the offline applier side.</param>
public record RestoreManifestItemDto(
    Guid VoucherId,
    long Sequence,
    Guid SourceEventId,
    DateTimeOffset ReceivedAtUtc,
    bool IsDeleted,
    string? VoucherTypeName,
    string? VoucherNumber,
    DateOnly? VoucherDate,
    decimal DebitTotal,
    string? Fingerprint);

/// <summary>
/// Pageable response from the restore manifest endpoint. Use <see cref="HasMore"/>
/// to decide whether to make another round-trip.
/// </summary>
/// <param name="Items">Manifest rows for the page, ordered by <c>Sequence</c> ascending.</param>
/// <param name="LastSequence">Highest sequence in this page (or the input AfterSequence when empty). Pass back as the next AfterSequence to walk forward.</param>
/// <param name="HasMore">True when at least one more event exists past the requested limit.</param>
public record RestoreManifestPageDto(
    IReadOnlyList<RestoreManifestItemDto> Items,
    long LastSequence,
    bool HasMore);

/// <summary>
/// Full restore payload for one voucher — same shape as the per-event entry
/// in <see cref="ArchiveRestoreResponse"/>, narrowed to the single-voucher case
/// so the restore worker doesn't have to filter a giant batch client-side.
/// </summary>
public record RestorePayloadDto(
    Guid VoucherId,
    Guid SourceEventId,
    bool IsDeleted,
    string PayloadJson);

using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>
/// Shared queries and mapping for the restore watermark and manifest.
/// </summary>
internal static class RestoreCheckData
{
    /// <summary>
    /// Latest voucher envelope per entity for a branch: one with no later envelope for the same entity.
    /// </summary>
    public static IQueryable<SyncIngestionEnvelope> LatestPerVoucher(IApplicationDbContext db, Guid companyId, Guid branchId)
        => db.SyncIngestionEnvelopes
            .AsNoTracking()
            .Where(e => e.CompanyId == companyId && e.SourceBranchId == branchId
                        && e.EntityType == "Voucher")
            .Where(e => !db.SyncIngestionEnvelopes.Any(n =>
                n.SourceBranchId == branchId
                && n.EntityId == e.EntityId && n.ServerSequence > e.ServerSequence));

    /// <summary>
    /// Refs and fingerprint come from the payload. Deleted, unreadable or schema-1 payloads get an
    /// empty fingerprint and a zero total rather than a made-up hash.
    /// </summary>
    public static RestoreManifestItemDto ToManifest(
        long sequence, Guid entityId, Guid sourceEventId, DateTimeOffset ingestedAt,
        string operation, string payloadJson)
    {
        // Null here means unreadable, and it is treated like a deleted or schema-1 payload.
        SyncVoucherPayload? payload;
        // A corrupt payload must not fail the whole page; it yields the same empty shape.
        try { payload = SyncJson.Deserialize<SyncVoucherPayload>(payloadJson); }
        catch { payload = null; }
        // Either a Delete operation or a payload flagged deleted marks the item deleted.
        var isDeleted = string.Equals(operation, "Delete", StringComparison.OrdinalIgnoreCase)
                        || (payload?.IsDeleted ?? false);

        // Type name and number are still passed through when present, so a deleted voucher can be
        // matched; the total stays 0 and the fingerprint empty, so no hash is made up.
        if (payload is null || isDeleted || payload.Schema < 2)
            return new RestoreManifestItemDto(
                entityId, sequence, sourceEventId, ingestedAt, isDeleted,
                payload?.VoucherTypeName ?? string.Empty,
                payload?.VoucherNumber ?? string.Empty,
                payload is null ? null : payload.VoucherDate, 0m, string.Empty);

        // Only readable, undeleted payloads of schema 2 or later reach here, so IsDeleted is
        // always false.
        return new RestoreManifestItemDto(
            entityId, sequence, sourceEventId, ingestedAt, false,
            payload.VoucherTypeName, payload.VoucherNumber, payload.VoucherDate,
            VoucherFingerprint.DebitTotal(payload),
            VoucherFingerprint.Compute(payload));
    }
}

/*
 * Cancels a company's listed vouchers that Tally no longer has, skipping any voucher protected by
 * a Tally GUID, any already cancelled, and any voucher not created by the import system user
 * unless manual ones are included. The Tally GUIDs are first split into two protection sets. The
 * candidates are then loaded, filtered and cancelled in batches of 100, with one save per batch.
 * If a batch save fails, each voucher tried in it is reloaded and saved alone. Every outcome is
 * tallied, logged and returned in the result DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.TallyImport.Commands;

public class ApplyTallyParityAuditCommandHandler
    : IRequestHandler<ApplyTallyParityAuditCommand, TallyParityApplyResultDto>
{
    // Vouchers are cancelled in chunks - each is its own save batch, and one
    // bad batch must not throw away the work already done.
    private const int BatchSize = 100;
    /// <summary>
    /// Both the batch path and the one-by-one retry give the same cancel reason.
    /// </summary>
    private const string CancelReason = "Not in Tally (parity audit)";

    private readonly IApplicationDbContext _db;
    private readonly ILogger<ApplyTallyParityAuditCommandHandler> _logger;

    public ApplyTallyParityAuditCommandHandler(IApplicationDbContext db,
        ILogger<ApplyTallyParityAuditCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<TallyParityApplyResultDto> Handle(
        ApplyTallyParityAuditCommand request, CancellationToken ct)
    {
        // GUIDs Tally has, kept in the key format the importer writes.
        var protectedKeys = new HashSet<Guid>();
        // ConnectERP-owned GUIDs, matched against the voucher's own id.
        var protectedIds = new HashSet<Guid>();
        // Blank entries are skipped. A prefixed entry whose remainder parses as a GUID protects by
        // voucher id. Every other entry, including a prefixed one that fails to parse, goes
        // through the importer's key function with the company id, so it can match a voucher's
        // IdempotencyKey.
        foreach (var g in request.TallyGuids)
        {
            var guid = g?.Trim();
            if (string.IsNullOrEmpty(guid)) continue;

            // 11 is the length of the prefix, and the prefix match ignores case.
            if (guid.StartsWith("ConnectERP-", StringComparison.OrdinalIgnoreCase)
                && Guid.TryParse(guid[11..].Trim(), out var ownId))
            {
                protectedIds.Add(ownId);
                continue;
            }
            protectedKeys.Add(ImportTallyVouchersCommandHandler.IdempotencyKeyForTallyGuid(
                request.CompanyId, guid));
        }

        var importerId = SystemUsers.TallyImportUserId;
        // Distinct stops a repeated id from being counted twice. For example, [a, a, b] gives 2
        // requested and 2 candidates.
        var candidates = request.VoucherIds.Distinct().ToList();

        int cancelled = 0, protectedByGuid = 0, notImporter = 0,
            alreadyCancelled = 0, notFound = 0, failed = 0;

        for (var offset = 0; offset < candidates.Count; offset += BatchSize)
        {
            var ids = candidates.Skip(offset).Take(BatchSize).ToList();

            // The company filter makes ids that belong to another company count as not found.
            var found = await _db.Vouchers
                .Where(v => v.CompanyId == request.CompanyId && ids.Contains(v.Id))
                .ToListAsync(ct);
            // For example, a batch of 100 ids with 97 loaded adds 3 to notFound.
            notFound += ids.Count - found.Count;

            int toSave = 0;
            var tried = new List<Guid>();

            // The checks run in order, so an already cancelled voucher that Tally also protects is
            // counted as alreadyCancelled, not as protected.
            foreach (var v in found)
            {
                if (v.Status == VoucherStatus.Cancelled)
                {
                    alreadyCancelled++; // already out - nothing to do
                    continue;
                }
                if (protectedIds.Contains(v.Id) || protectedKeys.Contains(v.IdempotencyKey))
                {
                    protectedByGuid++; // Tally has it - never touched
                    continue;
                }
                if (v.CreatedByUserId != importerId && !request.IncludeManual)
                {
                    notImporter++; // a manual voucher - an import had no say in it
                    continue;
                }

                try
                {
                    v.Cancel(CancelReason);
                    toSave++;
                    tried.Add(v.Id);
                }
                catch (InvalidOperationException)
                {
                    // Cancel throwing InvalidOperationException is counted as already cancelled,
                    // and the voucher is left out of the save.
                    alreadyCancelled++;
                }
            }

            // Nothing was modified, but the tracker is still cleared so this batch's loaded
            // entities don't carry into the next query.
            if (toSave == 0)
            {
                _db.ChangeTracker.Clear();
                continue;
            }

            try
            {
                // A cancelled token propagates here instead of falling into the one-by-one retry.
                await _db.SaveChangesAsync(ct);
                cancelled += toSave;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One voucher that cannot be cancelled would otherwise throw
                // away the whole batch - so cancel the batch's vouchers one at
                // a time.
                _logger.LogWarning(ex,
                    "Cancelling a batch of {Count} vouchers that Tally does not have failed - retrying them one by one",
                    toSave);
                // Clearing drops the batch's pending changes, so each retry reloads its voucher
                // fresh from the store.
                _db.ChangeTracker.Clear();

                foreach (var id in tried)
                {
                    var voucher = await _db.Vouchers
                        .FirstOrDefaultAsync(v => v.Id == id && v.CompanyId == request.CompanyId, ct);
                    // Vouchers gone or cancelled since the batch load are skipped and added to no
                    // counter.
                    if (voucher is null || voucher.Status == VoucherStatus.Cancelled) continue;

                    try
                    {
                        voucher.Cancel(CancelReason);
                        await _db.SaveChangesAsync(ct);
                        cancelled++;
                    }
                    catch (Exception singleEx) when (singleEx is not OperationCanceledException)
                    {
                        _logger.LogWarning(singleEx, "Voucher {VoucherId} could not be cancelled", id);
                        failed++;
                    }
                    // Clearing after each attempt keeps a failed voucher's pending change out of
                    // the next single save.
                    _db.ChangeTracker.Clear();
                }
                toSave = 0; // already saved (or given up on) one by one above
            }
            _db.ChangeTracker.Clear();
        }

        // The requested count is the number of distinct ids.
        _logger.LogWarning(
            "Tally parity audit applied for company {CompanyId}: requested={Requested}, cancelled={Cancelled}, protectedByTallyGuid={Protected}, notImporterCreated={NotImporter}, alreadyCancelled={AlreadyCancelled}, notFound={NotFound}, failed={Failed}",
            request.CompanyId, candidates.Count, cancelled, protectedByGuid,
            notImporter, alreadyCancelled, notFound, failed);

        return new TallyParityApplyResultDto(candidates.Count, cancelled, protectedByGuid,
            notImporter, alreadyCancelled, notFound, failed);
    }
}

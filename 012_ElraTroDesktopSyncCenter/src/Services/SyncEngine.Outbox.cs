using BranoRel.Application.Features.BranchSync.Dtos;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Enums;
using BranoRel.Domain.Entities.MultiBranch;
using Microsoft.EntityFrameworkCore;

namespace ElraTro.Desktop.SyncCenter.Services;

public sealed partial class SyncEngine
{
    /// <summary>
    /// Sends the outbox to HQ in sequence order, BatchSize events at a time, building each voucher's
    /// payload as it stands now. Acknowledged events are closed; refused ones count a failure
    /// (dead-lettered after MaxRejections). Returns how many HQ acknowledged.
    /// </summary>
    private async Task<int> SendAsync(HqClient hq, SyncCenterSettings settings, List<string> problems, CancellationToken ct)
    {
        if (settings.LocalCompanyId == Guid.Empty)
            return 0;

        var sent = 0;
        while (true)
        {
            await using var db = _erp.Open();
            var batch = await db.SyncOutboxEvents
                .Where(e => e.CompanyId == settings.LocalCompanyId
                    && (e.Status == SyncEventStatus.Pending || e.Status == SyncEventStatus.Failed))
                .OrderBy(e => e.SequenceNumber)
                .Take(BatchSize)
                .ToListAsync(ct);
            if (batch.Count == 0)
                break;

            var upserts = batch.Where(e => e.EntityType == "Voucher" && e.Operation != "Delete").Select(e => e.EntityId).Distinct().ToList();
            var payloads = await SyncVoucherPayloadBuilder.BuildManyAsync(db, settings.LocalCompanyId, upserts, ct);

            var events = batch.Select(e =>
            {
                // A voucher gone since it was queued goes out as a deletion.
                var deleted = e.Operation == "Delete" || (e.EntityType == "Voucher" && !payloads.ContainsKey(e.EntityId));
                var json = !deleted && payloads.TryGetValue(e.EntityId, out var payload) ? SyncJson.Serialize(payload) : e.PayloadJson;
                return new SyncPushEventDto(e.Id, e.SequenceNumber, e.EntityType, e.EntityId,
                    deleted ? "Delete" : e.Operation, json, SyncJson.Sha256(json), e.CreatedAtUtc);
            }).ToList();

            var response = await hq.PushAsync(settings.BranchId, events, ct);
            var acked = response.AcknowledgedEventIds.ToHashSet();
            foreach (var e in batch)
            {
                if (acked.Contains(e.Id))
                {
                    e.MarkAcknowledged(response.ProcessedAtUtc);
                }
                else if (response.FailedEventIds.TryGetValue(e.Id, out var error))
                {
                    e.RecordFailure(error, MaxRejections);
                }
            }

            foreach (var (id, error) in response.ApplyErrors ?? [])
            {
                problems.Add($"HQ received voucher {batch.FirstOrDefault(e => e.Id == id)?.EntityId.ToString()[..8] ?? id.ToString()[..8]} but could not post it: {error}");
            }

            await db.SaveChangesAsync(ct);
            sent += acked.Count;

            // Nothing moved forward: what is left waits for the next cycle.
            if (acked.Count == 0)
                break;
        }

        return sent;
    }

    /// <summary>
    /// Follows transfers imported into ERP voucher entry: once the voucher is saved there, the
    /// transfer is marked saved, and HQ is told (dispatch for outward, receive for inward).
    /// Returns how many HQ took.
    /// </summary>
    private async Task<int> ReportSavedTransfersAsync(HqClient hq, SyncCenterSettings settings, List<string> problems, CancellationToken ct)
    {
        var reported = 0;
        foreach (var t in await _store.GetTransfersAsync(ct))
        {
            var status = t.Status;
            var number = t.ErpVoucherNumber;
            if (status == StagedTransferStatus.ImportedToErp && t.InboxId is { } inboxId)
            {
                await using var db = _erp.Open();
                var inbox = await db.SyncInboxVouchers.AsNoTracking().FirstOrDefaultAsync(i => i.Id == inboxId, ct);
                if (inbox?.Status != SyncInboxStatus.Saved)
                    continue;
                number = inbox.ErpVoucherNumber;
                status = StagedTransferStatus.SavedInErp;
                await _store.SetTransferStatusAsync(t.Id, t.Direction, status, t.InboxId, number, $"Saved in ElraTro as {number}.", ct);
            }

            if (status != StagedTransferStatus.SavedInErp)
                continue;

            try
            {
                await hq.ReportTransferAsync(settings.BranchId, t.Id, t.Direction == "Outward" ? "dispatch" : "receive", number, t.Notes, ct);
                await _store.SetTransferStatusAsync(t.Id, t.Direction, StagedTransferStatus.Completed, t.InboxId, number, $"HQ has {number}.", ct);
                await _store.LogAsync("Info", $"Transfer {t.TransferNumber}: voucher {number} reported to HQ.", ct);
                reported++;
            }
            catch (HqAccessDeniedException) { throw; }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                problems.Add($"Transfer {t.TransferNumber} could not be reported to HQ: {ex.Message}");
            }
        }

        return reported;
    }
}

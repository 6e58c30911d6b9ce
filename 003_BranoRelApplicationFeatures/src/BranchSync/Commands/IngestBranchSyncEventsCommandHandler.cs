/*
 * Handles a branch's push of sync events. After the caller guard checks the company and branch, it
 * finds which event ids this branch already sent. Each new event whose payload checksum matches
 * gets the next per-company server sequence and is saved as an envelope. The saved envelope ids
 * then go to the envelope processor, whose errors join any earlier failure messages as conflicts.
 * Finally the branch's sync time is recorded, and the response gives the accepted and rejected
 * ids, the last sequence used and the conflicts.
 */
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Dtos;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Commands;

/// <summary>
/// Receives a batch of envelopes from a branch. Server assigns ServerSequence,
/// records envelopes (idempotent), then applies each through the processor.
/// </summary>
public class IngestBranchSyncEventsCommandHandler
    : IRequestHandler<IngestBranchSyncEventsCommand, BranchSyncPushResponse>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public IngestBranchSyncEventsCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<BranchSyncPushResponse> Handle(
        IngestBranchSyncEventsCommand request, CancellationToken cancellationToken)
    {
        var (branch, _) = await BranchCallerGuard.EnsureAsync(
            _db, _currentUser, request.CompanyId, request.BranchId, cancellationToken);

        var branchCode = branch.BranchCode;
        // Taken once so the branch's recorded sync time and the response timestamp are the same
        // value.
        var now = DateTimeOffset.UtcNow;
        var accepted = new List<Guid>();
        var rejected = new Dictionary<Guid, string>();
        var conflictInputs = new Dictionary<Guid, string>();

        // Starting watermark for this company on this server.
        var nextSequence = await _db.SyncIngestionEnvelopes
            .Where(e => e.CompanyId == request.CompanyId)
            .Select(e => (long?)e.ServerSequence)
            .MaxAsync(cancellationToken) ?? 0L;

        // The duplicate lookup is scoped to the source branch, so the same event id from another
        // branch is not treated as already received.
        var inputIds = request.Events.Select(e => e.EventId).Distinct().ToList();
        var existing = await _db.SyncIngestionEnvelopes
            .Where(e => e.SourceBranchId == request.BranchId &&
                        inputIds.Contains(e.SourceEventId))
            .Select(e => new { e.SourceEventId, e.Status, e.ErrorMessage })
            .ToListAsync(cancellationToken);

        var existingIds = existing.Select(a => a.SourceEventId).ToHashSet();
        // Earlier envelopes that failed with a message are reported again as conflicts, even
        // though their events count as accepted.
        foreach (var prior in existing.Where(a => a.Status == "Failed" && a.ErrorMessage != null))
            conflictInputs[prior.SourceEventId] = prior.ErrorMessage!;

        var newEnvelopeIds = new List<Guid>();

        // Ordering by the branch's sequence number makes the server sequences follow branch order:
        // with a watermark of 41 and two valid new events, they get 42 and 43, and the response
        // reports 43.
        foreach (var ev in request.Events.OrderBy(e => e.SequenceNumber))
        {
            if (existingIds.Contains(ev.EventId))
            {
                accepted.Add(ev.EventId);
                continue;
            }

            if (!string.Equals(SyncJson.Sha256(ev.PayloadJson), ev.ChecksumSha256,
                               StringComparison.OrdinalIgnoreCase))
            {
                rejected[ev.EventId] =
                    "Checksum mismatch: the data was damaged in transit. It will be sent again.";
                continue;
            }

            var sequence = ++nextSequence;

            var envelope = SyncIngestionEnvelope.Create(
                request.CompanyId,
                request.BranchId,
                ev.EventId,
                sequence,
                ev.EntityType,
                ev.EntityId,
                ev.Operation,
                ev.PayloadJson,
                "Committed",
                null);

            _db.SyncIngestionEnvelopes.Add(envelope);
            newEnvelopeIds.Add(envelope.Id);
            // Marks the id as seen, so a second copy of the same event later in the batch is
            // accepted without a second envelope.
            existingIds.Add(ev.EventId);
            accepted.Add(ev.EventId);
        }

        // The envelopes are stored before their ids are passed to the processor.
        await _db.SaveChangesAsync(cancellationToken);

        var outcome = await SyncEnvelopeProcessor.ApplyAsync(
            _db, request.CompanyId, request.BranchId, branchCode,
            newEnvelopeIds, cancellationToken);
        // A processor error replaces any earlier message for the same id.
        foreach (var (id, msg) in outcome.Errors)
            conflictInputs[id] = msg;

        // Acking the batch counts as a sync from this branch.
        var sourceBranch = await _db.Branches.FirstAsync(b => b.Id == request.BranchId,
            cancellationToken);
        // Passes the branch's current schema version back unchanged.
        sourceBranch.RecordSync(now, sourceBranch.SyncSchemaVersion);

        await _db.SaveChangesAsync(cancellationToken);

        return new BranchSyncPushResponse(accepted, rejected, nextSequence, now, conflictInputs);
    }
}

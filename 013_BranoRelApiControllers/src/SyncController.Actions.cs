/*
 * Keeps a per-company change log for device sync in memory, in static collections that every
 * controller instance shares for the life of the process. Push appends accepted changes under one
 * lock and gives each the next company sequence number. It reports a conflict when the client's
 * base sequence is older than the newest stored change for that entity. Pull returns envelopes
 * after a client cursor in sequence order, and bootstrap hands out the current sequence head.
 * Device registration, listing and revocation use a separate dictionary that the push and pull
 * paths never read. After each push, the company's log is trimmed to a fixed number of newest
 * entries.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Concurrent;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/sync")]
[Authorize(Policy = "InternalStaff")]
public class SyncController : BaseApiController
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    /// <summary>
    /// PushChanges trims each company's log down to this many of its newest envelopes.
    /// </summary>
    private const int MaxEnvelopesPerCompany = 20000;
    /// <summary>
    /// Length cap on PayloadJson in characters (262,144 = 256 × 1024); one oversized change rejects
    /// the whole push.
    /// </summary>
    private const int MaxPayloadChars = 262_144;

    public SyncController(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Pull, push and bootstrap call this company check; the device endpoints do not.
    /// </summary>
    private bool MayUse(Guid companyId) => _currentUser.HasAccessToCompany(companyId);

    [HttpPost("devices/register")]
    public ActionResult<SyncDeviceRegistrationApiResponse> RegisterDevice([FromBody] RegisterDeviceApiRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.MachineName))
            return BadRequest("MachineName is required");

        // The device id and access token are separate random GUIDs; the "N" format gives the token
        // as 32 hex digits with no dashes.
        var deviceId = Guid.NewGuid();
        var result = new SyncDeviceRegistrationApiResponse(
            deviceId,
            request.MachineName,
            request.DeviceLabel ?? request.MachineName,
            DateTimeOffset.UtcNow,
            IsActive: true,
            AccessToken: Guid.NewGuid().ToString("N"));

        // A later registration never overwrites an earlier one, because every call produces a new
        // id.
        Devices[deviceId] = result;
        return Ok(result);
    }

    [HttpGet("devices")]
    public ActionResult<IReadOnlyList<SyncDeviceRegistrationApiResponse>> GetDevices()
    {
        // Revoked devices stay in the dictionary and are only filtered out here.
        return Ok(Devices.Values.Where(d => d.IsActive).ToList());
    }

    [HttpDelete("devices/{id:guid}")]
    public IActionResult RevokeDevice(Guid id)
    {
        if (Devices.TryGetValue(id, out var device))
        {
            // `with` builds a copy that has IsActive false; revoking an already revoked device
            // still returns Ok.
            Devices[id] = device with { IsActive = false };
            return Ok();
        }
        return NotFound();
    }

    [HttpGet("pull")]
    public ActionResult<SyncPullApiResponse> PullChanges(
        [FromQuery] Guid companyId,
        [FromQuery] long after = 0,
        [FromQuery] int limit = 500)
    {
        if (!MayUse(companyId))
            return Forbid();

        // For example, a limit of 0 becomes 1 and a limit of 5000 becomes 2000.
        limit = Math.Clamp(limit, 1, 2000);

        // Pull takes the same lock as push, so it never sees a batch that is only half appended.
        lock (SyncLock)
        {
            // Pulling for a company with no log creates an empty one as a side effect.
            if (!CompanyEnvelopes.TryGetValue(companyId, out var envelopes))
            {
                envelopes = new List<SyncEnvelopeApiResponse>();
                CompanyEnvelopes[companyId] = envelopes;
            }

            // Example: envelopes 11, 12 and 13 with after=10 and limit=2 give pulled 11 and 12,
            // maxSeq 12 and hasMore true.
            var pulled = envelopes
                .Where(e => e.ServerSequence > after)
                .OrderBy(e => e.ServerSequence)
                .Take(limit)
                .ToList();

            // With nothing to pull, the cursor falls back to the company's head
            // rather than echoing the client's `after` back.
            var maxSeq = pulled.Count > 0
                ? pulled.Max(m => m.ServerSequence)
                : (CompanySequences.TryGetValue(companyId, out var head) ? head : after);

            var hasMore = envelopes.Any(e => e.ServerSequence > maxSeq);

            return Ok(new SyncPullApiResponse(pulled, maxSeq, hasMore));
        }
    }

    [HttpPost("push")]
    public ActionResult<SyncPushResponseApi> PushChanges([FromBody] SyncPushRequestApi request)
    {
        if (request == null || request.Changes == null)
            return BadRequest("Invalid push payload");

        if (!MayUse(request.CompanyId))
            return Forbid();

        // Oversized changes are rejected explicitly
        if (request.Changes.Any(c => (c.PayloadJson?.Length ?? 0) > MaxPayloadChars))
            return BadRequest("A change is too large to sync.");

        // The lock guards the non-thread-safe lists and the read-modify-write of the sequence
        // head.
        lock (SyncLock)
        {
            if (!CompanyEnvelopes.TryGetValue(request.CompanyId, out var envelopes))
            {
                envelopes = new List<SyncEnvelopeApiResponse>();
                CompanyEnvelopes[request.CompanyId] = envelopes;
            }

            // A new company starts at 0, so its first accepted change gets 1; nextSeq is a local
            // copy that is written back after the loop.
            var nextSeq = CompanySequences.GetOrAdd(request.CompanyId, 0);
            var results = new List<SyncPushResultItemApi>();

            foreach (var change in request.Changes)
            {
                // This is a linear scan for the newest envelope of the same entity, which is the
                // baseline for conflict checks.
                var existing = envelopes.Where(e => e.EntityName == change.EntityName && e.EntityId == change.EntityId)
                    .OrderByDescending(e => e.ServerSequence)
                    .FirstOrDefault();

                // Changes with no base sequence, or for an entity that has no stored envelope, are
                // always accepted.
                if (existing != null && change.BaseServerSequence.HasValue)
                {
                    // Example: with the newest stored change at 7, base 5 yields a conflict
                    // carrying the server payload, while base 7 or higher is accepted.
                    if (change.BaseServerSequence.Value < existing.ServerSequence)
                    {
                        results.Add(new SyncPushResultItemApi(
                            change.ClientChangeId, 
                            change.EntityName, 
                            change.EntityId, 
                            3, // Conflict
                            existing.PayloadJson, 
                            $"Server has a newer sequence ({existing.ServerSequence}) than base ({change.BaseServerSequence})"));
                        // A conflicting change uses no sequence number, and the rest of the batch
                        // is still processed.
                        continue;
                    }
                }

                // A later change in the same batch for the same entity is compared against the
                // envelopes appended earlier in this loop.
                nextSeq++;
                var envelope = new SyncEnvelopeApiResponse(
                    nextSeq,
                    request.CompanyId,
                    change.EntityName,
                    change.EntityId,
                    change.Operation,
                    change.PayloadJson,
                    DateTimeOffset.UtcNow,
                    request.DeviceId);

                envelopes.Add(envelope);
                // Status 2 marks an accepted change, sent with no payload or message.
                results.Add(new SyncPushResultItemApi(change.ClientChangeId, change.EntityName, change.EntityId, 2, null, null));
            }

            // If every change conflicted, the head stays at its previous value.
            CompanySequences[request.CompanyId] = nextSeq;

            // Envelopes are appended in sequence order, so removing from index 0 drops the oldest;
            // for example, 20,005 entries lose 5.
            if (envelopes.Count > MaxEnvelopesPerCompany)
                envelopes.RemoveRange(0, envelopes.Count - MaxEnvelopesPerCompany);

            return Ok(new SyncPushResponseApi(results, nextSeq));
        }
    }

    [HttpGet("bootstrap")]
    public ActionResult<string> GetBootstrap([FromQuery] Guid companyId)
    {
        if (!MayUse(companyId))
            return Forbid();

        // This creates a counter of 0 for an unseen company, which matches what its first push
        // will start from.
        var seq = CompanySequences.GetOrAdd(companyId, 0);
        // The JSON is built by hand; doubled braces emit literal braces, and "O" writes the time
        // in round-trip ISO 8601 form.
        var snapshot = $"{{\"CompanyId\":\"{companyId}\",\"ServerSequence\":{seq},\"BootstrappedAt\":\"{DateTimeOffset.UtcNow:O}\"}}";
        return Ok(snapshot);
    }

    /// <summary>
    /// All four fields are static, so their state is shared across requests and lost when the
    /// process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SyncDeviceRegistrationApiResponse> Devices = new();
    private static readonly ConcurrentDictionary<Guid, List<SyncEnvelopeApiResponse>> CompanyEnvelopes = new();
    private static readonly ConcurrentDictionary<Guid, long> CompanySequences = new();
    private static readonly object SyncLock = new();
}

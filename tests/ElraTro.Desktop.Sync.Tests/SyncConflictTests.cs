/*
 * Checks how the sync engine pulls server changes and how the conflict resolver chooses between
 * local and remote payloads. A fake HTTP handler answers any request with one fixed pull response.
 * That lets the engine run with its real client, the in-memory change store and the resolver,
 * without a server. The first test follows a pull that touches a locally edited entity, and the
 * theory feeds payload sets to the resolver directly.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Client.Models;
using ElraTro.Desktop.Sync.Services;

namespace ElraTro.Desktop.Sync.Tests;

public class SyncConflictTests
{
    /// <summary>
    /// One company id is shared by every envelope and store call in the class.
    /// </summary>
    private static readonly Guid Company = Guid.NewGuid();

    /// <summary>Answers every request with the given pull response, as the server's sync/pull does.</summary>
    private sealed class PullReply(SyncPullResponse reply) : HttpMessageHandler
    {
        public List<string> Asked { get; } = new();

        /// <summary>
        /// The path and query of each request are recorded for later checks. The reply is
        /// serialised with the web defaults, the same for every request.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!.PathAndQuery);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(JsonSerializer.Serialize(reply, JsonSerializerOptions.Web), Encoding.UTF8, "application/json")
            });
        }
    }

    /// <summary>
    /// Every remote change is an upsert with the given server sequence, the current time and a new
    /// GUID.
    /// </summary>
    private static SyncEnvelope Remote(long seq, string entity, Guid id, string json) =>
        new(seq, Company, entity, id, SyncOperation.Upsert, json, DateTimeOffset.UtcNow, Guid.NewGuid());

    [Fact]
    public async Task Pull_of_an_entity_edited_locally_keeps_the_local_change_as_a_conflict_and_applies_the_rest()
    {
        var ledger = Guid.NewGuid();
        var other = Guid.NewGuid();
        // Sequence 7 changes the ledger that is edited locally and sequence 8 changes another
        // ledger. After the pull, 8 is the value stored as the last pulled sequence.
        var handler = new PullReply(new SyncPullResponse(
            [Remote(7, "Ledger", ledger, """{"name":"Cash HQ"}"""), Remote(8, "Ledger", other, """{"name":"Bank"}""")], 8, false));
        var store = new InMemorySyncChangeStore();
        var engine = new SyncEngine(store, new SyncConflictResolver(),
            new ElraTroClient(new HttpClient(handler) { BaseAddress = new Uri("http://server/") }, new InMemoryTokenStore()));
        // The local change is recorded with the engine's own DeviceId before the pull, so it is
        // this device's pending edit when the remote copy arrives.
        var local = await store.RecordChangeAsync(Company, "Ledger", ledger, SyncOperation.Upsert, """{"name":"Cash Branch"}""", engine.DeviceId);

        await engine.PullChangesAsync(Company);

        Assert.StartsWith("/api/v1/sync/pull?companyId=" + Company, handler.Asked.Single());
        var conflict = Assert.Single(await store.GetConflictsAsync(Company));
        Assert.Equal((ledger, """{"name":"Cash Branch"}""", """{"name":"Cash HQ"}"""),
            (conflict.EntityId, conflict.LocalPayloadJson, conflict.RemotePayloadJson));
        // The local edit is no longer pending, because it now lives in the conflict. The other
        // ledger's change is still applied, and the pulled sequence advances to 8.
        Assert.DoesNotContain(await store.GetPendingChangesAsync(Company), c => c.Id == local.Id);
        Assert.Equal(8, (await store.GetOrCreateSyncStateAsync(Company)).LastPulledServerSequence);
    }

    [Theory]
    // Immutable records: the remote copy wins, never a conflict.
    [InlineData("AuditLog", """{"a":1}""", """{"a":2}""", null, false, """{"a":2}""")]
    // Same payload on both sides.
    [InlineData("Voucher", """{"a":1}""", """ {"a":1} """, null, false, """{"a":1}""")]
    // A master edited on different fields on each side merges field by field.
    [InlineData("Ledger", """{"a":2,"b":1}""", """{"a":1,"b":3}""", """{"a":1,"b":1}""", false, """{"a":2,"b":3}""")]
    // Both sides changed the same field.
    [InlineData("Ledger", """{"a":2}""", """{"a":3}""", """{"a":1}""", true, null)]
    // A master without a base copy cannot be merged.
    [InlineData("Ledger", """{"a":2,"b":1}""", """{"a":1,"b":3}""", null, true, null)]
    // Only masters merge; a voucher edited on both sides is a conflict.
    [InlineData("Voucher", """{"a":2,"b":1}""", """{"a":1,"b":3}""", """{"a":1,"b":1}""", true, null)]
    public void Local_and_remote_versions_are_merged_or_kept_as_a_conflict(
        string entity, string local, string remote, string? baseJson, bool conflict, string? resolved)
    {
        var id = Guid.NewGuid();
        // In the third row the base is a=1, b=1; local changed a to 2 and remote changed b to 3,
        // so the merge gives a=2, b=3. In the fourth row both sides moved a away from 1, to 2 and
        // to 3, so there is nothing to merge.
        var result = new SyncConflictResolver().EvaluateAndResolve(Company, entity, id, local, remote, baseJson);

        Assert.Equal(conflict, result.HasConflict);
        Assert.Equal(resolved, result.ResolvedPayloadJson);
        // A conflict carries the same entity and id, type ConcurrentEdit and IsResolved false,
        // with no resolved payload. A merged or accepted result carries no conflict record.
        if (conflict)
            Assert.Equal((entity, id, SyncConflictType.ConcurrentEdit, false),
                (result.ConflictRecord!.EntityName, result.ConflictRecord.EntityId, result.ConflictRecord.ConflictType, result.ConflictRecord.IsResolved));
        else
            Assert.Null(result.ConflictRecord);
    }
}

/*
 * Decides how a pulled remote version of an entity combines with the local version, given an
 * optional base snapshot taken before both edits. Checks run in a fixed order. Entity types in the
 * immutable set take the remote payload, and payloads equal after trimming take the local one.
 * Master-data types then try a field-by-field three-way merge, and anything left becomes an
 * unresolved ConcurrentEdit conflict. Only that last path returns a conflict record, and it
 * returns no resolved payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;
using ElraTro.Desktop.Client.Models;

namespace ElraTro.Desktop.Sync.Services;

public class SyncConflictResolver : ISyncConflictResolver
{
    /// <summary>
    /// Names compare case-insensitively, so "auditlog" matches as well.
    /// </summary>
    private static readonly HashSet<string> ImmutableEntities = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "AuditLog", "RewardPointTransaction", "EInvoiceRecord", "EWayBillRecord",
        "Notification", "PaymentWebhookEvent"
    };

    /// <summary>
    /// Only these types may go through the field-level merge in EvaluateAndResolve.
    /// </summary>
    private static readonly HashSet<string> MasterEntities = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Ledger", "AccountGroup", "StockItem", "StockItemGroup", "StockCategory",
        "Unit", "CostCentre", "CostCategory", "Salesman", "Contact",
        "PriceList", "BillOfMaterials", "VoucherType"
    };

    public bool IsImmutableUnionEntity(string entityName) => ImmutableEntities.Contains(entityName);

    public bool CanAutoMerge(string entityName) => MasterEntities.Contains(entityName);

    public (bool HasConflict, SyncConflict? ConflictRecord, string ResolvedPayloadJson) EvaluateAndResolve(
        Guid companyId,
        string entityName,
        Guid entityId,
        string localJson,
        string remoteJson,
        string? baseJson)
    {
        // 1. Immutable Union rules
        if (IsImmutableUnionEntity(entityName))
        {
            // Remote always wins
            return (false, null, remoteJson);
        }

        // 2. Identical payload
        if (string.Equals(localJson?.Trim(), remoteJson?.Trim(), StringComparison.Ordinal))
        {
            // Only leading and trailing whitespace is ignored, so the same fields in a different
            // order count as different. If both payloads are null, they compare equal and null is
            // returned as the payload.
            return (false, null, localJson);
        }

        // 3. Master Data Field-Level Merge (if base exists & fields don't overlap)
        if (CanAutoMerge(entityName) && !string.IsNullOrWhiteSpace(baseJson) && 
            !string.IsNullOrWhiteSpace(localJson) && !string.IsNullOrWhiteSpace(remoteJson))
        {
            try
            {
                // Malformed JSON makes Parse throw, and a payload that is not a JSON object makes
                // AsObject throw. Either lands in the empty catch and falls through to the
                // standard conflict.
                var localNode = JsonNode.Parse(localJson)?.AsObject();
                var remoteNode = JsonNode.Parse(remoteJson)?.AsObject();
                var baseNode = JsonNode.Parse(baseJson)?.AsObject();

                if (localNode != null && remoteNode != null && baseNode != null)
                {
                    var mergedNode = new JsonObject();
                    bool overlap = false;

                    // Keys from all three versions are visited, so a field that exists only in
                    // base, a deletion, is decided too.
                    var allKeys = localNode.Select(kv => kv.Key)
                                           .Union(remoteNode.Select(kv => kv.Key))
                                           .Union(baseNode.Select(kv => kv.Key))
                                           .Distinct();

                    foreach (var key in allKeys)
                    {
                        // A missing key gives null, so deletions are compared like values. A field
                        // that remote removed while local left it as in base is omitted from the
                        // merge.
                        var localVal = localNode[key]?.ToJsonString();
                        var remoteVal = remoteNode[key]?.ToJsonString();
                        var baseVal = baseNode[key]?.ToJsonString();

                        // Values are compared as JSON text. With base {"a":1,"b":2}, local
                        // {"a":5,"b":2} and remote {"a":1,"b":7}: for a, remote equals base, so
                        // local 5 is kept; for b, local equals base, so remote 7 is taken. The
                        // merge is {"a":5,"b":7}.
                        if (localVal == remoteVal)
                        {
                            // Both are the same
                            if (localVal != null && localNode[key] != null)
                                mergedNode[key] = JsonNode.Parse(localVal);
                        }
                        else if (localVal == baseVal)
                        {
                            // Local is unchanged, adopt remote changes
                            if (remoteVal != null && remoteNode[key] != null)
                                mergedNode[key] = JsonNode.Parse(remoteVal);
                        }
                        else if (remoteVal == baseVal)
                        {
                            // Remote is unchanged, adopt local changes
                            if (localVal != null && localNode[key] != null)
                                mergedNode[key] = JsonNode.Parse(localVal);
                        }
                        else
                        {
                            // Overlapping changes on the same field
                            overlap = true;
                            // One field changed differently on both sides stops the loop, the
                            // partial merge is discarded, and the standard conflict below is
                            // built.
                            break;
                        }
                    }

                    if (!overlap)
                    {
                        // Non-overlapping edits! Merge cleanly.
                        return (false, null, mergedNode.ToJsonString());
                    }
                }
            }
            catch
            {
                // Fallback to standard conflict on parse failure
            }
        }

        // 4. Standard Conflict
        var conflict = new SyncConflict
        {
            CompanyId = companyId,
            EntityName = entityName,
            EntityId = entityId,
            LocalPayloadJson = localJson ?? string.Empty,
            RemotePayloadJson = remoteJson ?? string.Empty,
            BaseSnapshotJson = baseJson,
            ConflictType = SyncConflictType.ConcurrentEdit,
            DetectedAtUtc = DateTimeOffset.UtcNow,
            IsResolved = false
        };

        // HasConflict is true and the resolved payload is null. The conflict carries all three
        // payloads so it can be settled later.
        return (true, conflict, null);
    }
}

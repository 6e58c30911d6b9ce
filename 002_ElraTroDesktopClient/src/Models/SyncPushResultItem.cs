/*
 * Pairs a client change id with its status, nullable server-version JSON and reason.
 */
using System;

namespace ElraTro.Desktop.Client.Models;

public record SyncPushResultItem(
    long ClientChangeId,
    string EntityName,
    Guid EntityId,
    SyncStatus Status,
    string? ServerVersionJson,
    string? Reason);

/*
 * One client change to push: entity, operation, nullable base sequence and JSON payload.
 */
using System;

namespace ElraTro.Desktop.Client.Models;

public record SyncPushChangeItem(
    long ClientChangeId,
    string EntityName,
    Guid EntityId,
    SyncOperation Operation,
    long? BaseServerSequence,
    string PayloadJson);

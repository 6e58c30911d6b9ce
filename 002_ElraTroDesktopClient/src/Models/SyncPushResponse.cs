/*
 * Returns per-change push results together with the server's current sequence number.
 */
using System.Collections.Generic;

namespace ElraTro.Desktop.Client.Models;

public record SyncPushResponse(
    IReadOnlyList<SyncPushResultItem> Results,
    long CurrentServerSequence);

/*
 * Holds pulled envelopes, the next server sequence and a HasMore flag.
 */
using System.Collections.Generic;

namespace ElraTro.Desktop.Client.Models;

public record SyncPullResponse(
    IReadOnlyList<SyncEnvelope> Envelopes,
    long NextServerSequence,
    bool HasMore);

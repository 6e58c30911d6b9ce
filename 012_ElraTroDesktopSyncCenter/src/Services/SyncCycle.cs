namespace ElraTro.Desktop.SyncCenter.Services;

using System;
using System.Collections.Generic;

/// <summary>Outcome of one cycle.</summary>
public sealed record SyncCycleResult(
    int Sent,
    int NewPackages,
    int NewTransfers,
    int Reported,
    IReadOnlyList<string> Problems,
    int FromHq = 0);

/// <summary>
/// What the outbox holds right now.
/// </summary>
public sealed record OutboxSummary(
    int Pending,
    int Failed,
    int DeadLetter,
    IReadOnlyList<(Guid voucher, string? error, DateTimeOffset at)> Problems);

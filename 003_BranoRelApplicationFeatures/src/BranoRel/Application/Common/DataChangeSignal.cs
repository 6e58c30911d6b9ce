using System.Collections.Concurrent;

namespace BranoRel.Application.Common;

/// <summary>
/// In-process change counters: one per company plus a global one, and the time of the last change.
/// A reader compares <see cref="Version"/> with what it saw before to know whether data changed.
/// </summary>
public static class DataChangeSignal
{
    /// <summary>
    /// The counters live in process memory: they start at zero on every restart and are not shared
    /// between server instances.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, long> Companies = new();
    private static long _all;
    private static long _lastChangeTicks;

    /// <summary>When the last change was signalled (UTC).</summary>
    public static DateTime LastChangeUtc => new(Interlocked.Read(ref _lastChangeTicks), DateTimeKind.Utc);

    /// <summary>The global change counter.</summary>
    public static long All => Interlocked.Read(ref _all);

    /// <summary>Signals a change in one company; an empty id signals a change for all.</summary>
    public static void Changed(Guid companyId)
    {
        // An empty id is treated as a change for every company rather than being stored as its own
        // key.
        if (companyId == Guid.Empty)
        {
            ChangedAll();
            return;
        }

        // AddOrUpdate starts a company at 1, so a reader that saw 0 (never changed) always detects
        // the first change.
        Companies.AddOrUpdate(companyId, 1L, (_, v) => v + 1L);
        Interlocked.Exchange(ref _lastChangeTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>Signals a change that affects every company.</summary>
    public static void ChangedAll()
    {
        // Readers must compare both the company and the global counter, because a global change
        // leaves every company counter untouched.
        Interlocked.Increment(ref _all);
        Interlocked.Exchange(ref _lastChangeTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>The company's change counter (0 if never changed) and the global counter.</summary>
    public static (long Company, long All) Version(Guid companyId) =>
        (Companies.TryGetValue(companyId, out var count) ? count : 0L, All);
}

using BranoRel.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Resolves per-ledger stock-value overrides from
/// <c>LedgerStockValueEntries</c>. The opening entry point
/// <see cref="ResolveOpeningPerLedgerAsync"/> sits on top of the shared
/// primitive <see cref="ResolveAsOfPerLedgerAsync"/>:
///
/// <code>
/// asOf(date)    = latest LedgerStockValueEntry with AsOfDate &lt;= date, per ledger
/// opening(from) = asOf(from)
/// </code>
///
/// <see cref="ResolveClosingPerLedgerAsync"/> picks the latest entry
/// inside the reporting window instead.
/// </summary>
public static class StockValueOverrideResolver
{
    /// <summary>Narration prefix that marks rows written by the Tally
    /// sync. <see cref="TryResolveTallySyncClosingAsync"/> only looks at
    /// rows whose narration starts with it.</summary>
    public const string TallySyncNarrationPrefix = "[Tally sync]";

    /// <summary>
    /// Legacy per-ledger "as of date" resolver. Looks up the newest
    /// LedgerStockValueEntry with AsOfDate on or before
    /// <paramref name="asOfDate"/> for each ledger.
    /// </summary>
    public static async Task<Dictionary<Guid, decimal>> ResolveAsOfPerLedgerAsync(
        IApplicationDbContext db,
        IReadOnlyList<Guid> stockLedgerIds,
        DateOnly asOfDate,
        CancellationToken ct)
    {
        // An empty ledger list returns an empty map without querying; TryResolveAsync then reports
        // null.
        if (stockLedgerIds.Count == 0) return new Dictionary<Guid, decimal>();

        // Every entry up to asOfDate is loaded for each ledger and the newest is chosen in memory,
        // so the row count grows with the ledger's history.
        var entries = await db.LedgerStockValueEntries
            .AsNoTracking()
            .Where(e => stockLedgerIds.Contains(e.LedgerId) && e.AsOfDate <= asOfDate)
            .Select(e => new { e.LedgerId, e.AsOfDate, e.Value })
            .ToListAsync(ct);

        // Ties on AsOfDate within a ledger are not broken by any other key, so which value wins
        // among same-date entries depends on the order the rows come back in.
        return entries
            .GroupBy(e => e.LedgerId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(e => e.AsOfDate).First().Value);
    }

    /// <summary>
    /// Per-ledger OPENING stock:
    /// <c>opening(from) = asOf(from)</c>. No lower-bound filter on
    /// <c>AsOfDate</c> — the newest LedgerStockValueEntry at or before
    /// <c>fromDate</c> is taken as the opening stock.
    /// </summary>
    public static Task<Dictionary<Guid, decimal>> ResolveOpeningPerLedgerAsync(
        IApplicationDbContext db,
        IReadOnlyList<Guid> stockLedgerIds,
        DateOnly fromDate,
        CancellationToken ct) =>
        ResolveAsOfPerLedgerAsync(db, stockLedgerIds, fromDate, ct);

    /// <summary>
    /// Per-ledger CLOSING stock. Two branches:
    ///
    /// <list type="bullet">
    ///   <item><description>
    ///     Window (<c>fromDate &lt; toDate</c>): picks the newest entry
    ///     STRICTLY INSIDE the window —
    ///     <c>AsOfDate &gt; fromDate AND AsOfDate &lt;= toDate</c>.
    ///   </description></item>
    ///   <item><description>
    ///     Otherwise: only entries with <c>AsOfDate == toDate</c> count.
    ///   </description></item>
    /// </list>
    /// </summary>
    public static async Task<Dictionary<Guid, decimal>> ResolveClosingPerLedgerAsync(
        IApplicationDbContext db,
        IReadOnlyList<Guid> stockLedgerIds,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken ct)
    {
        if (stockLedgerIds.Count == 0) return new Dictionary<Guid, decimal>();

        // The window branch excludes fromDate itself, so an entry dated exactly on fromDate counts
        // as opening (asOf(fromDate)) and never also as closing; e.g. from 1 Apr, to 30 Apr uses 2
        // Apr..30 Apr. When fromDate >= toDate only an entry dated exactly toDate qualifies.
        var entries = await db.LedgerStockValueEntries
            .AsNoTracking()
            .Where(e => stockLedgerIds.Contains(e.LedgerId)
                     && (fromDate < toDate
                            ? e.AsOfDate > fromDate && e.AsOfDate <= toDate
                            : e.AsOfDate == toDate))
            .Select(e => new { e.LedgerId, e.AsOfDate, e.Value })
            .ToListAsync(ct);

        return entries
            .GroupBy(e => e.LedgerId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(e => e.AsOfDate).First().Value);
    }

    /// <summary>
    /// Strict sync-only variant of <see cref="ResolveClosingPerLedgerAsync"/>:
    /// returns the Tally-authoritative closing for the window by
    /// looking ONLY at sync-tagged rows (narration starting with
    /// <see cref="TallySyncNarrationPrefix"/>). Returns <c>null</c> when
    /// no such row exists, so callers can detect "no sync data"
    /// deterministically.
    /// </summary>
    public static async Task<decimal?> TryResolveTallySyncClosingAsync(
        IApplicationDbContext db,
        IReadOnlyList<Guid> stockLedgerIds,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken ct)
    {
        // An empty ledger list yields null, the same as "no sync data", rather than zero.
        if (stockLedgerIds.Count == 0) return null;

        // Same date window as ResolveClosingPerLedgerAsync, further narrowed to rows whose
        // Narration starts with the sync prefix; the null check keeps StartsWith off rows without
        // a narration.
        var entries = await db.LedgerStockValueEntries
            .AsNoTracking()
            .Where(e => stockLedgerIds.Contains(e.LedgerId)
                     && e.Narration != null
                     && e.Narration.StartsWith(TallySyncNarrationPrefix)
                     && (fromDate < toDate
                            ? e.AsOfDate > fromDate && e.AsOfDate <= toDate
                            : e.AsOfDate == toDate))
            .Select(e => new { e.LedgerId, e.AsOfDate, e.Value })
            .ToListAsync(ct);

        // Null here means no sync-tagged row in the window for any ledger, which callers can tell
        // apart from a real total of zero.
        if (entries.Count == 0) return null;

        // Latest sync per ledger, then sum. A ledger without a sync row
        // in the window contributes nothing.
        return entries
            .GroupBy(e => e.LedgerId)
            .Sum(g => g.OrderByDescending(e => e.AsOfDate).First().Value);
    }

    /// <summary>
    /// Sums the newest-per-ledger value of
    /// <see cref="ResolveAsOfPerLedgerAsync"/>. Returns <c>null</c> when no
    /// entry exists in range for any ledger. Legacy shim.
    /// </summary>
    public static async Task<decimal?> TryResolveAsync(
        IApplicationDbContext db,
        IReadOnlyList<Guid> stockLedgerIds,
        DateOnly asOfDate,
        CancellationToken ct)
    {
        // A ledger with no entry on or before asOfDate is simply absent and adds nothing; null
        // only when all ledgers are absent. E.g. ledgers A=100 and B with no entry give 100.
        var perLedger = await ResolveAsOfPerLedgerAsync(db, stockLedgerIds, asOfDate, ct);
        return perLedger.Count == 0 ? null : perLedger.Values.Sum();
    }

    /// <summary>Sums <see cref="ResolveOpeningPerLedgerAsync"/>.</summary>
    public static async Task<decimal?> TryResolveOpeningAsync(
        IApplicationDbContext db,
        IReadOnlyList<Guid> stockLedgerIds,
        DateOnly fromDate,
        CancellationToken ct) =>
        await TryResolveAsync(db, stockLedgerIds, fromDate, ct);

    /// <summary>Sums <see cref="ResolveClosingPerLedgerAsync"/>.</summary>
    public static async Task<decimal?> TryResolveClosingAsync(
        IApplicationDbContext db,
        IReadOnlyList<Guid> stockLedgerIds,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken ct)
    {
        // Null when no ledger has a qualifying entry; otherwise the sum of each ledger's newest
        // in-window value, with ledgers lacking one contributing nothing.
        var closing = await ResolveClosingPerLedgerAsync(db, stockLedgerIds, fromDate, toDate, ct);
        return closing.Count == 0 ? null : closing.Values.Sum();
    }
}

namespace BranoRel.Application.Features.Designer;

using BranoRel.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Maps ledger ids to "party" — debtor/creditor — ledgers, for the Outstanding Receivables/Payables
/// reports. A party sits under Sundry Debtors / Sundry Creditors, including subgroups beneath them
/// (each company has its own parentage, hence the walk).
/// </summary>
internal static class PartyLedgers
{
    private static readonly string[] PartyGroups = ["Sundry Debtors", "Sundry Creditors"];

    public static async Task<HashSet<Guid>> PartyLedgerIdsAsync(
        IApplicationDbContext db, Guid companyId, IReadOnlyCollection<Guid> ledgerIds, CancellationToken ct)
    {
        // An empty input returns an empty set without querying.
        if (ledgerIds.Count == 0) return [];
        var parent = await db.AccountGroups.AsNoTracking().Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId })
            .ToDictionaryAsync(g => g.Id, ct);
        var debCr = new HashSet<Guid>();
        foreach (var g in parent.Values)
        {
            Guid? cur = g.Id;
            // The depth cap of 32 stops the walk on a cycle in ParentGroupId; a group whose party
            // ancestor is more than 32 levels up is not counted. A parent id missing from this
            // company's groups also ends the walk.
            for (var depth = 0; cur.HasValue && parent.TryGetValue(cur.Value, out var node) && depth < 32; depth++)
            {
                // Names are compared trimmed and case-insensitively, so " sundry debtors" still
                // matches.
                if (PartyGroups.Any(p => string.Equals(node.Name.Trim(), p, StringComparison.OrdinalIgnoreCase)))
                {
                    debCr.Add(g.Id);
                    break;
                }
                cur = node.ParentGroupId;
            }
        }

        var result = new HashSet<Guid>();
        // Chunks of 2000 ids keep each Contains query's IN list bounded; Distinct stops a repeated
        // id from being fetched twice.
        foreach (var chunk in ledgerIds.Distinct().Chunk(2000))
        {
            var ids = chunk.ToList();
            // The company filter drops ledgers of other companies, whose groups were never walked.
            var map = await db.Ledgers.AsNoTracking().Where(l => l.CompanyId == companyId && ids.Contains(l.Id))
                .Select(l => new { l.Id, l.AccountGroupId }).ToListAsync(ct);
            foreach (var l in map)
                if (debCr.Contains(l.AccountGroupId)) result.Add(l.Id);
        }
        return result;
    }

    /// <summary>The party out of a voucher's lines — the party line with the largest amount,
    /// or null when no line is a party.</summary>
    public static Guid? Pick<T>(IEnumerable<T> lines, Func<T, Guid> ledger, Func<T, decimal> amount,
        HashSet<Guid> parties) =>
        lines.Where(l => parties.Contains(ledger(l))).OrderByDescending(amount)
            .Select(l => (Guid?)ledger(l)).FirstOrDefault();
}

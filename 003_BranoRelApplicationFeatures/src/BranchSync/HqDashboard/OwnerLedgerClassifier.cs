/*
 * Classifies each ledger for the owner dashboard by walking up its account group's parent chain.
 * The first group whose name matches a known pattern decides the class; if none matches, the root
 * group's nature and gross-profit flag decide it. A per-call cache stores the result for each
 * starting group, so ledgers that share a group are resolved once. Tax ledgers whose names mention
 * TDS or TCS are reclassified as Other.
 */
using System.Text.RegularExpressions;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Ledger classification for the owner dashboard. Maps a ledger's group to a class using the
/// group hierarchy, falling back to the nature of the root group.
/// </summary>
public static class OwnerLedgerClassifier
{
    public static Dictionary<Guid, OwnerLedgerClass> Classify(
        IReadOnlyCollection<AccountGroup> groups,
        IEnumerable<(Guid LedgerId, Guid GroupId, string LedgerName)> ledgers)
    {
        // ToDictionary throws if two groups share an Id.
        var byId = groups.ToDictionary(g => g.Id);
        var cache = new Dictionary<Guid, OwnerLedgerClass>();

        OwnerLedgerClass ForGroup(Guid groupId)
        {
            // Only the starting group is cached; groups passed through on the way up are not.
            if (cache.TryGetValue(groupId, out var cached)) return cached;
            var result = OwnerLedgerClass.Other;
            var visited = new HashSet<Guid>();
            var g = byId.GetValueOrDefault(groupId);
            // The visited set ends the walk on a cyclic parent chain, and an unknown groupId skips
            // the loop, leaving Other.
            while (g is not null && visited.Add(g.Id))
            {
                // Arms are tested in order and the first match wins. For example, "Tax Payable"
                // fails the Payable arm because of "tax", matches nothing else, and so defers to
                // its parent.
                var predefined = (g.Name ?? string.Empty) switch
                {
                    var n when Regex.IsMatch(n, @"sundry\s*debtor|^debtors$|receivable", RegexOptions.IgnoreCase) => (OwnerLedgerClass?)OwnerLedgerClass.Receivable,
                    var n when Regex.IsMatch(n, @"sundry\s*creditor|^creditors$|payable", RegexOptions.IgnoreCase) && !n.Contains("tax", StringComparison.OrdinalIgnoreCase) => OwnerLedgerClass.Payable,
                    var n when Regex.IsMatch(n, @"cash[\s-]*in[\s-]*hand|^cash$", RegexOptions.IgnoreCase) => OwnerLedgerClass.Cash,
                    var n when Regex.IsMatch(n, @"\bbank\b", RegexOptions.IgnoreCase) => OwnerLedgerClass.Bank,
                    var n when Regex.IsMatch(n, @"duties\s*(&|and)\s*taxes|^gst", RegexOptions.IgnoreCase) => OwnerLedgerClass.Tax,
                    var n when Regex.IsMatch(n, @"^sales\s*accounts?$|^sales$", RegexOptions.IgnoreCase) => OwnerLedgerClass.Sales,
                    var n when Regex.IsMatch(n, @"^purchase\s*accounts?$|^purchases?$", RegexOptions.IgnoreCase) => OwnerLedgerClass.Purchase,
                    var n when Regex.IsMatch(n, @"^direct\s*expenses?", RegexOptions.IgnoreCase) => OwnerLedgerClass.DirectExpense,
                    var n when Regex.IsMatch(n, @"^direct\s*incomes?", RegexOptions.IgnoreCase) => OwnerLedgerClass.DirectIncome,
                    var n when Regex.IsMatch(n, @"^indirect\s*expenses?", RegexOptions.IgnoreCase) => OwnerLedgerClass.IndirectExpense,
                    var n when Regex.IsMatch(n, @"^indirect\s*incomes?", RegexOptions.IgnoreCase) => OwnerLedgerClass.IndirectIncome,
                    _ => null
                };
                if (predefined is { } r)
                {
                    result = r;
                    break;
                }

                // A root group with no name match falls back to its nature; the parent lookup
                // below then ends the loop.
                if (g.ParentGroupId is null)
                {
                    result = g.Nature switch
                    {
                        GroupNature.Income => g.AffectsGrossProfit ? OwnerLedgerClass.DirectIncome : OwnerLedgerClass.IndirectIncome,
                        GroupNature.Expenses => g.AffectsGrossProfit ? OwnerLedgerClass.DirectExpense : OwnerLedgerClass.IndirectExpense,
                        _ => OwnerLedgerClass.Other,
                    };
                }
                // A parent id missing from groups ends the walk with the current result.
                g = g.ParentGroupId is { } pid ? byId.GetValueOrDefault(pid) : null;
            }

            cache[groupId] = result;
            return result;
        }

        var output = new Dictionary<Guid, OwnerLedgerClass>();
        foreach (var (ledgerId, groupId, name) in ledgers)
        {
            var cls = ForGroup(groupId);
            // Word boundaries keep TDS/TCS from matching inside longer words.
            if (cls == OwnerLedgerClass.Tax && Regex.IsMatch(name ?? string.Empty, @"\bTDS\b|\bTCS\b", RegexOptions.IgnoreCase))
                cls = OwnerLedgerClass.Other;
            // A repeated ledger id keeps the class from its last occurrence.
            output[ledgerId] = cls;
        }
        return output;
    }
}

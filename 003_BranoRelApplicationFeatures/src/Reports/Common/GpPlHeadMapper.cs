using System.Text.Json;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Reports;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>The P&amp;L/BS head for every ledger - a ledger with no mapping falls through and goes unreported.</summary>
public static class GpPlHeadMapper
{
    // A ledger normally goes to one head. Explicit choices beat defaults, a specific
    // ledger beats a group, and a nearer group beats a farther one.
    private const int ExplicitSpecific = -1;
    private const int DefaultGroupBase = 1000; // default-level heads always lose to explicit ones
    private const int DefaultNameBase = 2000;

    public static GpPlHeadMapping Resolve(
        IReadOnlyCollection<AccountGroup> groups,
        IReadOnlyCollection<Ledger> ledgers,
        IReadOnlyDictionary<string, GpPlHeadConfiguration> savedConfigs)
    {
        // ToDictionary throws if two groups share an Id, so group ids must be unique.
        var groupById = groups.ToDictionary(g => g.Id);
        var parentById = groups.ToDictionary(g => g.Id, g => g.ParentGroupId);

        // Every catalog head, calculated ones included, gets an entry, so ledgerHeads[key] and
        // groupHeads[key] never miss for a catalog key.
        var ledgerHeads = GpPlCatalog.Items.Select(i => i.Key)
            .ToDictionary(k => k, _ => new HashSet<Guid>());
        var groupHeads = GpPlCatalog.Items.Select(i => i.Key).ToDictionary(k => k, _ => new List<Guid>());
        var notes = new Dictionary<string, string>();

        var configs = new List<(string Key, bool Direct, Cfg Cfg)>();
        foreach (var item in GpPlCatalog.Items.Where(i => !i.IsCalculated))
        {
            var cfg = new Cfg();
            // Saved groups, ledgers and exclusions from the head's own key and its legacy keys are
            // merged into one set each.
            Absorb(cfg, savedConfigs, item.Key);
            // Options saved under legacy keys still apply to this head.
            if (GpPlCatalog.LegacyHeads.TryGetValue(item.Key, out var aliases))
            {
                foreach (var alias in aliases) Absorb(cfg, savedConfigs, alias);
            }
            // Defaults apply only when nothing was chosen. A head saved with exclusions alone
            // still counts as unconfigured and gets defaults.
            if (!cfg.IsExplicit) FillDefaults(item.Key, cfg, groups, ledgers, groupById, parentById, notes);
            // Only selected groups that still exist are reported.
            groupHeads[item.Key] = cfg.IsExplicit
                ? cfg.Groups.Where(groupById.ContainsKey).ToList()
                : cfg.DefaultGroups.ToList();
            // These two heads take every ledger they reach and never compete for a ledger's single
            // best head.
            configs.Add((item.Key, item.Key is "DepreciationAddBack" or "Reserve", cfg));
        }

        foreach (var ledger in ledgers)
        {
            string? best = null;
            // A lower score wins. An unchanged int.MaxValue means no head reached this ledger.
            var bestScore = int.MaxValue;
            var inPlTree = groupById.TryGetValue(ledger.AccountGroupId, out var lg)
                && lg.Nature is GroupNature.Income or GroupNature.Expenses;

            // Configs run in catalog order and a later head must score strictly lower to win, so
            // on a tie the earlier catalog head keeps the ledger.
            foreach (var (key, direct, cfg) in configs)
            {
                var score = RankOf(ledger, cfg, parentById);
                // The head either excludes this ledger or reaches it neither by ledger nor by
                // group.
                if (score == int.MaxValue) continue;

                // Depreciation and Reserve take every ledger they reach, alongside the
                // ledger's own head. Repayment and Income Tax do the same for income and
                // expense ledgers.
                var separateCountOwner = inPlTree && key is "RepaymentPaid" or "IncomeTaxPaid";

                if (direct || separateCountOwner)
                {
                    // Added straight away, so the ledger can still also win a competing head
                    // below.
                    ledgerHeads[key].Add(ledger.Id);
                }
                else if (score < bestScore)
                {
                    bestScore = score;
                    best = key;
                }
            }

            // Backstop: an income or expense ledger no head picked up goes to Direct
            // Expenses or All Other Expense (by whether it affects gross profit), or to
            // Other Income when it is income outside gross profit. Ledgers under purchase
            // or sales groups are left alone.
            if (best is null && groupById.TryGetValue(ledger.AccountGroupId, out var grp))
            {
                if (grp.Nature == GroupNature.Expenses && !InNamedTree(ledger.AccountGroupId, "purchase", GroupNature.Expenses, groupById))
                {
                    best = grp.AffectsGrossProfit ? "DirectExpenses" : "AllOtherExpense";
                }
                else if (grp.Nature == GroupNature.Income
                    && !grp.AffectsGrossProfit
                    && !InNamedTree(ledger.AccountGroupId, "sales", GroupNature.Income, groupById))
                {
                    best = "OtherIncome";
                }
            }

            // A ledger with no winner and no backstop stays out of every ledger set.
            if (best is not null) ledgerHeads[best].Add(ledger.Id);
        }

        return new GpPlHeadMapping(ledgerHeads, groupHeads, notes)
        {
            TradingIncomeLedgerIds = ledgers
                .Where(l => groupById.TryGetValue(l.AccountGroupId, out var g)
                    && g.Nature == GroupNature.Income && g.AffectsGrossProfit)
                .Select(l => l.Id).ToHashSet()
        };
    }

    /// <summary>
    /// Every ledger each GP head reaches, with an explicitly configured ledger taking
    /// precedence over every selected/default group.
    /// </summary>
    public static Dictionary<string, HashSet<Guid>> ResolveLedgers(
        IReadOnlyCollection<AccountGroup> groups,
        IReadOnlyCollection<Ledger> ledgers,
        IReadOnlyDictionary<string, GpPlHeadConfiguration> savedConfigs)
        => Resolve(groups, ledgers, savedConfigs).Ledgers;

    /// <summary>True when the given head explicitly excludes the ledger.</summary>
    private static bool IsExcludedFrom(List<(string Key, bool Direct, Cfg Cfg)> cfgs, string headKey, Guid ledgerId)
    {
        foreach (var (key, _, cfg) in cfgs)
        {
            if (key != headKey) continue;
            return cfg.Excluded.Contains(ledgerId);
        }
        return false;
    }

    /// <summary>True when the group or one of its ancestors has the given nature and a name containing the needle.</summary>
    private static bool InNamedTree(Guid groupId, string needle, GroupNature nature, Dictionary<Guid, AccountGroup> groupById)
    {
        var current = (Guid?)groupId;
        // The 64-step cap ends the walk on a cyclic parent chain instead of looping forever.
        for (var steps = 0; steps < 64 && current.HasValue && groupById.TryGetValue(current.Value, out var g); steps++)
        {
            if (g.Nature == nature && g.Name.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return true;
            current = g.ParentGroupId;
            // Guid.Empty is treated as having no parent, the same as null.
            if (current == Guid.Empty) break;
        }
        return false;
    }

    /// <summary>
    /// Level at which a head has gathered this ledger - specific ledger &lt; group &lt;
    /// the unconfigured default; lower wins.
    /// </summary>
    private static int RankOf(Ledger ledger, Cfg cfg, Dictionary<Guid, Guid?> parent)
    {
        // An exclusion beats everything, including the same ledger chosen explicitly.
        if (cfg.Excluded.Contains(ledger.Id)) return int.MaxValue;
        if (cfg.IsExplicit)
        {
            // -1 sits below any group distance, which starts at 0, so a chosen ledger beats even
            // its own group being chosen.
            if (cfg.Specific.Contains(ledger.Id)) return ExplicitSpecific;
            var d = DistanceToMappedGroup(ledger.AccountGroupId, cfg.Groups, parent);
            // An explicit group reached d steps up scores d: the ledger's own group scores 0 and
            // its grandparent scores 2.
            return d >= 0 ? d : int.MaxValue;
        }
        // Name-based default ledgers score 2000 and default groups score 1000 plus distance, so
        // both always lose to any explicit score, which stays below 64.
        if (cfg.DefaultLedgers.Contains(ledger.Id)) return DefaultNameBase;
        if (cfg.DefaultGroups.Count > 0)
        {
            var d = DistanceToMappedGroup(ledger.AccountGroupId, cfg.DefaultGroups, parent);
            // Example: a default group two levels up scores 1002.
            if (d >= 0) return DefaultGroupBase + d;
        }
        return int.MaxValue;
    }

    private static int DistanceToMappedGroup(Guid groupId, HashSet<Guid> mapped, Dictionary<Guid, Guid?> parent)
    {
        // -1 means "not reached". Callers treat any value of 0 or more as a hit.
        if (mapped.Count == 0) return -1;
        Guid? current = groupId;
        for (var steps = 0; steps < 64 && current.HasValue && current.Value != Guid.Empty; steps++)
        {
            if (mapped.Contains(current.Value)) return steps;
            // A group missing from the map ends the walk. A null parent ends it at the loop
            // condition.
            if (!parent.TryGetValue(current.Value, out current)) break;
        }
        return -1;
    }

    private static void Absorb(Cfg cfg, IReadOnlyDictionary<string, GpPlHeadConfiguration> saved, string key)
    {
        if (!saved.TryGetValue(key, out var row)) return;
        foreach (var id in Deserialize(row.AccountGroupIdsJson)) cfg.Groups.Add(id);
        foreach (var id in Deserialize(row.LedgerIdsJson)) cfg.Specific.Add(id);
        foreach (var id in Deserialize(row.ExcludedLedgerIdsJson)) cfg.Excluded.Add(id);
    }

    private static void FillDefaults(
        string key, Cfg cfg,
        IReadOnlyCollection<AccountGroup> groups,
        IReadOnlyCollection<Ledger> ledgers,
        Dictionary<Guid, AccountGroup> groupById,
        Dictionary<Guid, Guid?> parent,
        Dictionary<string, string> notes)
    {
        // The default loan groups for Repayment leave out overdraft groups.
        var matched = key switch
        {
            "DirectExpenses" => groups.Where(g => g.Nature == GroupNature.Expenses && NameContains(g, "direct expense") && !NameContains(g, "indirect")).ToList(),
            "OtherIncome" => groups.Where(g => g.Nature == GroupNature.Income && NameContains(g, "direct income") && !g.AffectsGrossProfit).ToList(),
            "AllOtherExpense" => groups.Where(g => g.Nature == GroupNature.Expenses && NameContains(g, "indirect expense")).ToList(),
            "RepaymentPaid" => groups.Where(g => g.Nature == GroupNature.Liabilities && NameContains(g, "loan") && !IsOverdraft(g)).ToList(),
            _ => new List<AccountGroup>()
        };

        if (matched.Count > 0)
        {
            var matchedIds = matched.Select(m => m.Id).ToHashSet();
            // Only the topmost matched groups are kept. If "Direct Expenses" contains a matched
            // "Direct Expenses - Factory", only the outer one is stored, because the inner one is
            // already reached through it.
            foreach (var g in matched.Where(g => !g.ParentGroupId.HasValue || !matchedIds.Contains(g.ParentGroupId.Value)))
                cfg.DefaultGroups.Add(g.Id);
            // groupById[id] always resolves, because the ids come from the same groups collection.
            notes[key] = "Default: " + string.Join(", ",
                cfg.DefaultGroups.Select(id => groupById[id].Name).OrderBy(n => n)) +
                (key == "AllOtherExpense" ? " (plus any other expense ledger not mapped elsewhere)" :
                 key == "OtherIncome" ? " (plus any other income ledger not mapped elsewhere)" : "");

            // These exclusions go into Excluded, which RankOf checks before anything else, so
            // overdraft ledgers stay out even if a loan group above them matched.
            if (key == "RepaymentPaid")
            {
                // Ledgers under any overdraft group are excluded from the repayment head.
                var overdraftGroups = groups.Where(IsOverdraft).Select(g => g.Id).ToHashSet();
                foreach (var l in ledgers)
                    if (DistanceToMappedGroup(l.AccountGroupId, overdraftGroups, parent) >= 0)
                        cfg.Excluded.Add(l.Id);
            }
            // A name match settles the defaults, so the ledger-name rules below never run for
            // these four heads.
            return;
        }

        if (key == "DepreciationAddBack")
        {
            foreach (var l in ledgers)
                // Expense ledgers only.
                if (groupById.TryGetValue(l.AccountGroupId, out var g)
                    && g.Nature == GroupNature.Expenses
                    && l.Name.Contains("depreciation", StringComparison.OrdinalIgnoreCase))
                    cfg.DefaultLedgers.Add(l.Id);
            notes[key] = cfg.DefaultLedgers.Count > 0 ? "Default: ledgers named Depreciation"
                        : "Default: none found - choose the depreciation ledgers";
            return;
        }

        if (key == "IncomeTaxPaid")
        {
            // Only asset or liability ledgers qualify, so a tax expense ledger in the P&L is not
            // picked up here.
            foreach (var l in ledgers)
                if (groupById.TryGetValue(l.AccountGroupId, out var g)
                    && g.Nature is GroupNature.Assets or GroupNature.Liabilities
                    && IsIncomeTaxName(l.Name))
                    cfg.DefaultLedgers.Add(l.Id);
            notes[key] = cfg.DefaultLedgers.Count > 0 ? "Default: ledgers named Income Tax / Advance Tax"
                        : "Default: none found - choose the income-tax ledgers";
            return;
        }

        notes[key] = key switch
        {
            "GroupCost" => "Blank by default - choose the account groups or ledgers that make up Group Cost",
            "Reserve" => "Blank by default - choose the reserve ledgers or account groups",
            _ => "Default: none found - choose the account groups or ledgers",
        };
    }

    /// <summary>True when the group name denotes a bank overdraft.</summary>
    private static bool IsOverdraft(AccountGroup g)
        => g.Name.Contains("bank od", StringComparison.OrdinalIgnoreCase)
        || g.Name.Contains("bank o/d", StringComparison.OrdinalIgnoreCase)
        || g.Name.Contains("overdraft", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the ledger name denotes income tax, advance tax or self-assessment tax.
    /// </summary>
    private static bool IsIncomeTaxName(string name)
        => name.Contains("income tax", StringComparison.OrdinalIgnoreCase)
        || name.Contains("income-tax", StringComparison.OrdinalIgnoreCase)
        || name.Contains("advance tax", StringComparison.OrdinalIgnoreCase)
        || name.Contains("self assessment", StringComparison.OrdinalIgnoreCase);

    private static List<Guid> Deserialize(string? json)
    {
        // A null, empty or blank value means nothing was saved.
        if (string.IsNullOrWhiteSpace(json)) return [];
        // Malformed JSON is read as an empty list, so a corrupt saved column acts as if nothing
        // was chosen.
        try { return JsonSerializer.Deserialize<List<Guid>>(json) ?? []; }
        catch (JsonException) { return []; }
    }

    internal static bool NameContains(AccountGroup g, string needle)
        => g.Name.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private sealed class Cfg
    {
        public HashSet<Guid> Groups { get; } = [];
        public HashSet<Guid> Specific { get; } = [];
        public HashSet<Guid> Excluded { get; } = [];
        public HashSet<Guid> DefaultGroups { get; } = [];
        public HashSet<Guid> DefaultLedgers { get; } = [];

        /// <summary>
        /// Exclusions don't count here. Only chosen groups or ledgers turn off the defaults.
        /// </summary>
        public bool IsExplicit => Groups.Count > 0 || Specific.Count > 0;
    }
}

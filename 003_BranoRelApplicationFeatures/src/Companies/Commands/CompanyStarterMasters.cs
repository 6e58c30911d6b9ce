using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Common;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// Gives a new company its standard set of masters, so its pickers are not empty:
///  - the Duties &amp; Taxes ledgers, only when GST is switched on;
///  - a "Round Off" ledger under "Indirect Expenses" on every company; "TDS Payable" and
///    "TCS Payable" in Duties &amp; Taxes, only when TDS / TCS is switched on;
///  - the standard units of measure and stock groups — always.
/// </summary>
public static class CompanyStarterMasters
{
    /// <summary>The account group a company's round-off account lives in.</summary>
    public const string RoundOffGroup = "Indirect Expenses";

    /// <summary>The standard unit of measure seeded into every new company — the Units
    /// picker pages over these.</summary>
    public static readonly IReadOnlyList<(string Symbol, string Name, int Decimals)> Units = new[]
    {
        ("Nos", "Numbers", 0),
        ("Pcs", "Pieces", 0),
        ("Box", "Box", 0),
        ("Pkt", "Packets", 0),
        ("Doz", "Dozens", 0),
        ("Set", "Sets", 0),
        ("Pair", "Pairs", 0),
        ("Bag", "Bags", 0),
        ("Kgs", "Kilograms", 3),
        ("Gms", "Grams", 2),
        ("Ltr", "Litres", 3),
        ("Ml", "Millilitres", 0),
        ("Mtr", "Metres", 2),
        ("Ton", "Tonnes", 3),
    };

    /// <summary>The standard stock groups — what the Stock Group picker pages over.</summary>
    public static readonly IReadOnlyList<string> StockGroups =
        ["Raw Materials", "Finished Goods", "Trading Goods", "Packing Materials", "Consumables"];

    /// <summary>What was added; pass it to the audit log.</summary>
    public sealed record Added(
        IReadOnlyList<string> Ledgers, IReadOnlyList<string> Units, IReadOnlyList<string> StockGroups);

    /// <summary>
    /// Only entities already tracked by the context (the Local views) count as existing, so the
    /// method adds to the context and saves nothing itself; a repeat call with the same context
    /// adds nothing twice.
    /// </summary>
    public static Added AddToNewCompany(IApplicationDbContext db, Company company,
        IReadOnlyDictionary<string, AccountGroup> accountGroupsByName)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(company);
        ArgumentNullException.ThrowIfNull(accountGroupsByName);

        var companyId = company.Id;
        // Names are trimmed and compared case-insensitively, so an existing "round off " blocks
        // the default "Round Off".
        var ledgerNames = new HashSet<string>(
            db.Ledgers.Local.Where(l => l.CompanyId == companyId).Select(l => l.Name.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var addedLedgers = new List<string>();

        void AddLedger(string name, string groupName, BalanceType side)
        {
            if (ledgerNames.Contains(name)) return;        // never duplicate, never fail a signup
            // A group missing from accountGroupsByName skips that ledger quietly rather than
            // failing.
            if (!accountGroupsByName.TryGetValue(groupName, out var group)) return;
            db.Ledgers.Add(new Ledger(companyId, name, group.Id, 0m, side));
            // Recording the name here stops a later call in this run, such as a GST name that
            // equals "TDS Payable", from adding it twice.
            ledgerNames.Add(name);
            addedLedgers.Add(name);
        }

        if (company.IsGstEnabled)
        {
            var dutyGroupIds = accountGroupsByName.Values
                .Where(g => IsUnderDuties(g, accountGroupsByName))
                .Select(g => g.Id).ToHashSet();

            // The GST ledgers still missing, given those already under Duties & Taxes.
            var existing = db.Ledgers.Local
                .Where(l => l.CompanyId == companyId && dutyGroupIds.Contains(l.AccountGroupId))
                .Select(l => l.Name);
            // Every name still goes through AddLedger, so a name already used by a ledger in any
            // other group is skipped too.
            foreach (var (name, head) in GstLedgerNames.Missing(existing, ledgerNames))
                AddLedger(name, "Duties & Taxes", BalanceType.Credit);
        }

        AddLedger("Round Off", RoundOffGroup, BalanceType.Debit);
        if (company.IsTdsEnabled) AddLedger("TDS Payable", "Duties & Taxes", BalanceType.Credit);
        if (company.IsTcsEnabled) AddLedger("TCS Payable", "Duties & Taxes", BalanceType.Credit);

        // The default units, added idempotently.
        var knownUnits = new HashSet<string>(
            db.Units.Local.Where(u => u.CompanyId == companyId).Select(u => u.Symbol.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var addedUnits = new List<string>();
        foreach (var (symbol, name, decimals) in Units)
        {
            // HashSet.Add returns false for a symbol already present in any casing, so existing
            // units are never replaced.
            if (!knownUnits.Add(symbol)) continue;
            db.Units.Add(new UnitOfMeasure(companyId, symbol, name, decimals));
            addedUnits.Add(symbol);
        }

        // Group codes stay inside the three-digit range; beyond it no default is added.
        const int maxGroupNumber = 999;
        var existingGroups = db.StockItemGroups.Local.Where(g => g.CompanyId == companyId).ToList();
        var knownGroups = new HashSet<string>(
            existingGroups.Select(g => g.Name.Trim()), StringComparer.OrdinalIgnoreCase);
        // Continue after the highest existing group number, so no default collides with an
        // existing code.
        var nextGroupNumber = existingGroups.Select(g => MasterCodes.NumberOf(g.Code).GetValueOrDefault()).DefaultIfEmpty(0).Max() + 1;
        var addedGroups = new List<string>();
        foreach (var name in StockGroups)
        {
            // A name already present uses up no number; once the counter passes 999, every
            // remaining default is skipped.
            if (!knownGroups.Add(name) || nextGroupNumber > maxGroupNumber) continue;
            // With existing codes numbered 3 and 7, the defaults get 8, 9, 10…; with no groups
            // they start at 1. Codes that do not parse count as 0.
            db.StockItemGroups.Add(new StockItemGroup(companyId, name,
                code: MasterCodes.Format(nextGroupNumber++)));
            addedGroups.Add(name);
        }

        // The lists hold only what this call added and are empty when everything already existed.
        return new Added(addedLedgers, addedUnits, addedGroups);
    }

    /// <summary>Walks a group's parents; the chain is a real tree today, but a wrongly-edited
    /// parent could cycle — bounded so a bad row can't hang a signup.</summary>
    private static bool IsUnderDuties(AccountGroup group, IReadOnlyDictionary<string, AccountGroup> byName)
    {
        // ToDictionary throws if two groups share an Id.
        var byId = byName.Values.ToDictionary(g => g.Id);
        // After 64 steps a cycle ends the walk, which returns false.
        var guard = 0;
        for (AccountGroup? g = group; g is not null && guard++ < 64;
             g = g.ParentGroupId is { } p && byId.TryGetValue(p, out var parent) ? parent : null)
            if (string.Equals(g.Name.Trim(), "Duties & Taxes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(g.Name.Trim(), "Duties and Taxes", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}

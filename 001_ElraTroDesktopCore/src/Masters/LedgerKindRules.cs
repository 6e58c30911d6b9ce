namespace ElraTro.Desktop.Core.Masters;

/// <summary>What a ledger is, going by the account group it sits under; the ledger form shows the
/// sections that kind takes.</summary>
public enum LedgerKind
{
    None,
    Party,
    Bank,
    Tax,
    SalesPurchase,
    Expense
}

/// <summary>The pure rule behind <see cref="LedgerKind" />: trace a group up through its parents,
/// then take the kind of the nearest standard group on the way.</summary>
public static class LedgerKindRules
{
    /// <summary>The names of the group with the given id and of each parent above it, nearest first.</summary>
    public static List<string> Chain<T>(Guid? groupId, IEnumerable<T> all, Func<T, Guid> id, Func<T, Guid?> parent, Func<T, string> name)
    {
        var byId = new Dictionary<Guid, T>();
        foreach (var g in all) byId.TryAdd(id(g), g);

        var names = new List<string>();
        var seen = new HashSet<Guid>();
        var current = groupId;
        // A parent seen before ends the walk, so a loop in the data cannot run forever.
        while (current is Guid key && seen.Add(key) && byId.TryGetValue(key, out var group))
        {
            names.Add(name(group));
            current = parent(group);
        }
        return names;
    }

    /// <summary>The kind of the nearest standard group in the chain; a group of Banking nature is a bank.</summary>
    public static LedgerKind FromChain(IEnumerable<string> chain, bool isBanking)
    {
        if (isBanking) return LedgerKind.Bank;
        foreach (var raw in chain)
        {
            var kind = (raw ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "sundry debtors" or "sundry creditors" => LedgerKind.Party,
                "bank accounts" or "bank od a/c" or "bank occ a/c" => LedgerKind.Bank,
                "duties & taxes" or "duties and taxes" => LedgerKind.Tax,
                "sales accounts" or "purchase accounts" => LedgerKind.SalesPurchase,
                "direct expenses" or "indirect expenses" => LedgerKind.Expense,
                _ => LedgerKind.None
            };
            if (kind != LedgerKind.None) return kind;
        }
        return LedgerKind.None;
    }
}

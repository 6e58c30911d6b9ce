using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Classification data carried into the fund-flow builder (a group's parent chain is supplied
/// so ledgers parked on a custom group — e.g. an OD account under a bank group — still classify).
/// </summary>
public sealed record ProfitFundGroupRef(Guid Id, string Name, Guid? ParentGroupId);

/// <summary>
/// Builds the Movement-of-Funds statement for a Profit &amp; Loss report — the bridge from Net Profit
/// to the change in the Balance Sheet closings.
///
/// <para>Effects are computed from closing-minus-opening <em>net balances</em> (net = Dr − Cr) and grouped
/// into one category per fund-flow home. A positive effect is an application of funds, a negative one a
/// source. Stock-in-Hand uses the valuation opening/closing supplied by the caller instead of ledger balances.</para>
///
/// <para>Non-cash add-backs (depreciation, amortisation, write-offs, provisions …) carried onto a
/// balance-sheet ledger are added to net profit and to that ledger's category. A provision add-back is
/// capped at the provision ledger's increase. Whatever still does not reconcile is reported as opening
/// balances of income / expense ledgers or as "Other / Unreconciled".</para>
/// </summary>
public static class ProfitFundMovementBuilder
{
    private const string SideAssets = "Assets";
    private const string SideLiabilities = "Liabilities";
    private const string SideAdjustment = "Adjustment";

    private sealed record Kind(string Key, string Label, string Side);

    private static readonly Kind Stock = new("stock", "Stock-in-Hand (Inventory)", SideAssets);
    private static readonly Kind Receivables = new("receivables", "Trade Receivables (Sundry Debtors)", SideAssets);
    private static readonly Kind Cash = new("cash-bank", "Cash & Bank Balances", SideAssets);
    private static readonly Kind FixedAssets = new("fixed-assets", "Fixed Assets (net of depreciation)", SideAssets);
    private static readonly Kind Investments = new("investments", "Investments", SideAssets);
    // "Loans & Advances (Asset)" and "Deposits (Asset)" are advances/deposits given, not cash.
    private static readonly Kind Advances = new("advances-deposits", "Loans, Advances & Deposits Given", SideAssets);
    private static readonly Kind OtherCurrentAssets = new("other-current-assets", "Other Current Assets", SideAssets);
    private static readonly Kind MiscAsset = new("misc-expenditure", "Miscellaneous Expenditure (Asset)", SideAssets);
    private static readonly Kind Suspense = new("suspense", "Suspense Account", SideAssets);
    private static readonly Kind OtherAssets = new("other-assets", "Other Assets", SideAssets);

    private static readonly Kind Payables = new("payables", "Trade Payables (Sundry Creditors)", SideLiabilities);
    private static readonly Kind Taxes = new("duties-taxes", "Duties & Taxes", SideLiabilities);
    private static readonly Kind Provisions = new("provisions", "Provisions", SideLiabilities);
    private static readonly Kind OtherCurrentLiabilities = new("other-current-liabilities", "Other Current Liabilities", SideLiabilities);
    private static readonly Kind Borrowings = new("borrowings", "Loans & Borrowings", SideLiabilities);
    // Capital owns the Capital-Account group and any Reserves & Surplus group (drawings included).
    private static readonly Kind Capital = new("capital", "Capital, Reserves & Drawings", SideLiabilities);
    private static readonly Kind OtherLiabilities = new("other-liabilities", "Other Liabilities", SideLiabilities);

    // The seeded-tree group name → fund-flow home. Custom user groups fall back to a parent-chain walk
    // and then to Other Assets / Other Liabilities by the ledger's Dr/Cr nature.
    private static readonly Dictionary<string, Kind> ByGroupName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Stock-in-Hand"] = Stock,
        ["Sundry Debtors"] = Receivables,
        ["Bank Accounts"] = Cash,
        ["Cash-in-Hand"] = Cash,
        ["Fixed Assets"] = FixedAssets,
        ["Investments"] = Investments,
        ["Loans & Advances (Asset)"] = Advances,
        ["Deposits (Asset)"] = Advances,
        ["Misc. Expenses (ASSET)"] = MiscAsset,
        ["Suspense A/c"] = Suspense,
        ["Current Assets"] = OtherCurrentAssets,

        ["Sundry Creditors"] = Payables,
        ["Duties & Taxes"] = Taxes,
        ["Provisions"] = Provisions,
        ["Current Liabilities"] = OtherCurrentLiabilities,
        ["Loans (Liability)"] = Borrowings,
        ["Secured Loans"] = Borrowings,
        ["Unsecured Loans"] = Borrowings,
        ["Bank OD A/c"] = Borrowings,
        ["Bank OD Account"] = Borrowings,
        ["Capital Account"] = Capital,
        ["Reserves & Surplus"] = Capital,
    };

    // ---- Provision / non-cash extraction (a non-cash expense carried onto the BS, or a provision) ----
    private static readonly HashSet<string> AssetHomeKeys = new()
    {
        FixedAssets.Key, MiscAsset.Key, Investments.Key, OtherAssets.Key, OtherCurrentAssets.Key,
        Receivables.Key, Advances.Key,
    };
    // Liability homes that may hold the contra of an always-non-cash expense.
    private static readonly HashSet<string> ContraLiabilityHomeKeys = new()
    {
        Provisions.Key, OtherCurrentLiabilities.Key, OtherLiabilities.Key,
    };
    private static readonly HashSet<string> ProvisionHomeKeys = new()
    {
        Provisions.Key, OtherCurrentLiabilities.Key, Taxes.Key, OtherLiabilities.Key, Payables.Key,
    };

    private static readonly string[] AlwaysNonCashNameParts =
    [
        "depreciation", "amortisation", "amortization", "written off", "write off", "write-off", "writeoff",
        "w/off", "preliminary", "bad debt", "loss on sale", "loss on disposal", "discarded",
    ];

    private static readonly Kind[] AllKinds =
    [
        Stock, Receivables, Cash, FixedAssets, Investments, Advances, OtherCurrentAssets, MiscAsset, Suspense, OtherAssets,
        Payables, Taxes, Provisions, OtherCurrentLiabilities, Borrowings, Capital, OtherLiabilities,
    ];

    private static bool NameHas(string ledgerName, params string[] parts)
    {
        var lower = Norm(ledgerName);
        foreach (var p in parts)
            if (lower.Contains(p, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// True when the ledger name mentions a provision that is not a depreciation / amortisation provision.
    /// </summary>
    public static bool IsProvisionName(string ledgerName)
        => NameHas(ledgerName, "provision")
           && !NameHas(ledgerName, "depreciation", "amortisation", "amortization");

    /// <summary>
    /// Buckets an always‑non‑cash expense ledger (depreciation/amortisation, write-offs, preliminary
    /// expenses, bad debts, losses on sale or disposal, discarded assets).
    /// </summary>
    /// <param name="ledgerName">Ledger name.</param>
    /// <returns><c>true</c> if the ledger name matches an always‑non‑cash pattern.</returns>
    public static bool IsAlwaysNonCashName(string ledgerName)
        => !IsProvisionName(ledgerName) && NameHas(ledgerName, AlwaysNonCashNameParts);

    public static bool IsNonCashExpenseName(string ledgerName) => IsAlwaysNonCashName(ledgerName) || IsProvisionName(ledgerName);

    /// <summary>
    /// Collapses runs of spaces to a single space so names like "Provision for  Gratuity"
    /// (with two spaces) match regardless of upstream cleanup.
    /// </summary>
    private static string Norm(string name)
        => string.Join(' ', (name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Finds the fund-flow home of a ledger: the first group in its parent chain (at most 12 levels) with a
    /// known name, then the stock ledger names, then Other Assets / Other Liabilities by nature.
    /// </summary>
    private static Kind Classify(string ledgerName, Guid groupId, GroupNature nature,
        IReadOnlyDictionary<Guid, ProfitFundGroupRef> groups)
    {
        var current = groupId;
        for (var depth = 0; depth < 12 && groups.TryGetValue(current, out var group); depth++)
        {
            if (ByGroupName.TryGetValue(Norm(group.Name), out var kind)) return kind;
            if (group.ParentGroupId is not { } parentId || parentId == Guid.Empty) break;
            current = parentId;
        }

        var name = Norm(ledgerName);
        if (name.Equals("Stock in Hand", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Stock in Trade", StringComparison.OrdinalIgnoreCase))
            return Stock;

        return nature == GroupNature.Liabilities ? OtherLiabilities : OtherAssets;
    }

    /// <summary>
    /// Builds the fund-flow statement. Pure: no I/O, no DI. <paramref name="openingBalances"/> is the
    /// chart as of the period start; <paramref name="closingBalances"/> the chart as of the end.
    /// The stock category uses <paramref name="openingStock"/> / <paramref name="closingStock"/> with the
    /// per-group valuation in <paramref name="stockGroups"/>.
    /// </summary>
    public static ProfitFundMovementDto Build(
        DateOnly fromDate,
        DateOnly toDate,
        decimal netProfit,
        decimal openingStock,
        decimal closingStock,
        bool stockFromLedger,
        IReadOnlyList<StockGroupValuationDto> stockGroups,
        IReadOnlyList<ProfitFundGroupRef> groups,
        IReadOnlyList<LedgerBalanceResult> openingBalances,
        IReadOnlyList<LedgerBalanceResult> closingBalances,
        IReadOnlyList<ProfitFundAddBackEntry>? addBackEntries = null,
        decimal plOpeningEffect = 0m)
    {
        var groupsById = new Dictionary<Guid, ProfitFundGroupRef>();
        foreach (var g in groups) groupsById.TryAdd(g.Id, g);

        var openById = new Dictionary<Guid, LedgerBalanceResult>();
        foreach (var b in openingBalances) openById.TryAdd(b.LedgerId, b);
        var closeById = new Dictionary<Guid, LedgerBalanceResult>();
        foreach (var b in closingBalances) closeById.TryAdd(b.LedgerId, b);

        // ---- Net movement per ledger, bucketed by home (Stock uses the valuation instead) ------------
        var buckets = new Dictionary<string, Bucket>();
        // Ledgers present at only one date still count; the missing side is treated as a zero net
        // balance.
        var ledgerIds = openById.Keys.Union(closeById.Keys);
        foreach (var id in ledgerIds)
        {
            openById.TryGetValue(id, out var open);
            closeById.TryGetValue(id, out var close);
            // At least one of open/close is non-null because the id came from the union of both
            // maps; the closing row wins for name, nature and group.
            var sample = close ?? open!;                 // identity (name / nature / group) for both
            // Ledgers whose nature is neither Debit nor Credit carry no balance-sheet home and are
            // left out of both the movement and the add-backs.
            if (sample.Nature is not (GroupNature.Assets or GroupNature.Liabilities)) continue;
            var kind = Classify(sample.LedgerName, sample.AccountGroupId, sample.Nature, groupsById);
            if (kind.Key == Stock.Key) continue;         // Stock uses the genuine valuation, not net balances
            var openingNet = open?.Net ?? 0m;
            var closingNet = close?.Net ?? 0m;
            // A ledger at zero on both dates adds nothing and would only create an empty bucket.
            if (openingNet == 0m && closingNet == 0m) continue;
            if (!buckets.TryGetValue(kind.Key, out var bucket))
                buckets[kind.Key] = bucket = new Bucket(kind);
            bucket.OpeningNet += openingNet;
            bucket.ClosingNet += closingNet;
            // Only ledgers that actually moved are listed, but every non-zero ledger still feeds
            // the bucket totals.
            if (openingNet != closingNet)
            {
                // Liabilities are shown with the sign flipped, so a credit balance reads positive.
                // The last field keeps the raw Dr−Cr change, which is the effect's sign
                // convention. Example: a creditor going from −500 to −800 shows opening 500,
                // closing 800, change 300, effect −300 (a source).
                var sign = kind.Side == SideAssets ? 1m : -1m;
                bucket.Ledgers.Add(new ProfitFundMovementLedgerDto(
                    sample.LedgerId,
                    sample.LedgerName,
                    sample.GroupName,
                    Round(sign * openingNet),
                    Round(sign * closingNet),
                    Round(sign * (closingNet - openingNet)),
                    Round(closingNet - openingNet)));
            }
        }

        // ---- Non-cash / provision add-backs → the counter ledger's category ----------------------------
        var extractions = new Dictionary<string, decimal>();
        // add-back rows: key = expense ledger id; value totals the amount and the categories it came from
        var addBackRows = new Dictionary<Guid, (string Expense, decimal Amount, SortedSet<string> From)>();
        // remaining provision capacity per counter ledger
        var provisionRemaining = new Dictionary<Guid, decimal>();

        foreach (var entry in addBackEntries ?? [])
        {
            var amt = Round(entry.Amount);
            // Zero or negative add-back amounts are dropped after rounding, so amounts under half
            // a paisa also vanish.
            if (amt <= 0m) continue;

            var owner = closeById.GetValueOrDefault(entry.CounterLedgerId)
                        ?? openById.GetValueOrDefault(entry.CounterLedgerId);
            // An add-back whose counter ledger has no balance on either date cannot be placed in a
            // category and is skipped.
            if (owner is null) continue;
            if (owner.Nature is not (GroupNature.Assets or GroupNature.Liabilities)) continue;
            var kind = Classify(owner.LedgerName, owner.AccountGroupId, owner.Nature, groupsById);

            // There are three paths. An asset contra needs an asset home and any non-cash expense
            // name. An always-non-cash expense on a liability needs a contra-liability home.
            // Anything else must be a provision name on a provision home, and it is capped.
            if (kind.Side == SideAssets)
            {
                if (!AssetHomeKeys.Contains(kind.Key)) continue;
                if (!IsNonCashExpenseName(entry.ExpenseLedgerName)) continue;
            }
            else if (IsAlwaysNonCashName(entry.ExpenseLedgerName))
            {
                if (!ContraLiabilityHomeKeys.Contains(kind.Key)) continue;
            }
            else
            {
                if (!IsProvisionName(entry.ExpenseLedgerName)
                    || !ProvisionHomeKeys.Contains(kind.Key)) continue;

                // A provision add-back is capped by the provision ledger's remaining increase
                // (opening net minus closing net), so the contra never inflates profit.
                if (!provisionRemaining.TryGetValue(entry.CounterLedgerId, out var remaining))
                {
                    // Provision ledgers are credit balances, so their increase is opening net
                    // minus closing net. A provision that fell yields no capacity because of the
                    // Math.Max floor.
                    var openNet = openById.GetValueOrDefault(entry.CounterLedgerId)?.Net ?? 0m;
                    var closeNet = closeById.GetValueOrDefault(entry.CounterLedgerId)?.Net ?? 0m;
                    remaining = Math.Max(0m, Round(openNet - closeNet));
                }
                amt = Math.Min(amt, remaining);
                provisionRemaining[entry.CounterLedgerId] = Round(remaining - amt);

                // Once the capacity is used up, later entries for the same ledger are skipped
                // entirely rather than recorded at zero.
                if (amt <= 0m) continue;
            }

            // Extractions are keyed by category rather than by ledger, and are added to that
            // category's movement below.
            extractions[kind.Key] = extractions.GetValueOrDefault(kind.Key) + amt;
            var label = kind == FixedAssets ? "Fixed Assets (net of depreciation)" : kind.Label;
            // Entries for the same expense ledger merge into one row whose source list collects
            // every category label it was carried to.
            if (!addBackRows.TryGetValue(entry.ExpenseLedgerId, out var row))
                row = (entry.ExpenseLedgerName, 0m, new SortedSet<string>(StringComparer.OrdinalIgnoreCase));
            row.From.Add(label);
            addBackRows[entry.ExpenseLedgerId] = (row.Expense, row.Amount + amt, row.From);
        }

        var addBacks = addBackRows
            .Select(kv => new ProfitFundAddBackDto(kv.Key, kv.Value.Expense, Round(kv.Value.Amount), string.Join(", ", kv.Value.From)))
            .OrderByDescending(a => a.Amount)
            .ThenBy(a => a.LedgerName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The total is the sum of rounded rows, so it matches what is displayed.
        var totalAddBack = Round(addBacks.Sum(a => a.Amount));

        // ---- Movement of Funds categories -------------------------------------------------------------
        var categories = new List<ProfitFundMovementCategoryDto>();
        // This is the union so that a category with an add-back but no balance movement still
        // appears. ToList takes a snapshot before the loop body reads the dictionaries.
        foreach (var key in buckets.Keys.Union(extractions.Keys).ToList())
        {
            buckets.TryGetValue(key, out var bucket);
            // For an extraction-only key there is no bucket, so the kind is looked up from
            // AllKinds. Every extraction key comes from Classify, so First finds it.
            var kind = bucket?.Kind ?? AllKinds.First(k => k.Key == key);
            var sign = kind.Side == SideAssets ? 1m : -1m;
            // The effect stays in raw Dr−Cr terms: positive for asset growth or liability
            // reduction (applied), negative otherwise (sourced).
            var movement = Round((bucket?.ClosingNet ?? 0m) - (bucket?.OpeningNet ?? 0m));
            var addBack = Round(extractions.GetValueOrDefault(key));
            // The add-back offsets the ledger drop that the non-cash charge caused. Example: fixed
            // assets falling by 100 with 100 of depreciation added back nets to an effect of zero.
            var effect = Round(movement + addBack);
            // A category whose movement and add-back cancel exactly is left out of both lists.
            if (effect == 0m) continue;
            IReadOnlyList<ProfitFundMovementLedgerDto> ledgers = bucket is not null
                ? bucket.Ledgers
                    .OrderByDescending(l => Math.Abs(l.Effect))
                    .ThenBy(l => l.LedgerName, StringComparer.OrdinalIgnoreCase)
                    .ToList()
                : [];
            categories.Add(MakeCategory(kind,
                Round(sign * (bucket?.OpeningNet ?? 0m)),
                Round(sign * (bucket?.ClosingNet ?? 0m)),
                effect, ledgers, addBack));
        }

        // Stock: the change in the valuation, broken down by stock group
        var stockMove = Round(closingStock - openingStock);
        // Stock is built only from the supplied valuation, because stock ledgers were skipped in
        // the loop. Its effect is closing minus opening, the same sign convention as the other
        // assets.
        if (stockMove != 0m)
        {
            var ledgers = (stockGroups ?? [])
                .Where(sg => sg.OpeningValue != 0m || sg.ClosingValue != 0m)
                .Select(sg => new ProfitFundMovementLedgerDto(
                    sg.GroupId, sg.GroupName, "Stock Group",
                    Round(sg.OpeningValue), Round(sg.ClosingValue),
                    Round(sg.ClosingValue - sg.OpeningValue), Round(sg.ClosingValue - sg.OpeningValue)))
                .OrderByDescending(l => Math.Abs(l.Effect)).ToList();
            categories.Add(MakeCategory(Stock, Round(openingStock), Round(closingStock), stockMove, ledgers));
        }

        // ---- Reconcile to net profit plus add-backs ---------------------------------------------------
        var roundedNetProfit = Round(netProfit);
        var netProfitAdjusted = Round(roundedNetProfit + totalAddBack);
        // The tail is what the category effects fail to explain. Example: net profit 1000 plus
        // add-backs 200, against effects totalling 1150, leaves a tail of 50.
        var tail = Round(netProfitAdjusted - categories.Sum(c => c.Effect));

        // Opening balances of income / expense ledgers explain the gap when they point the same way
        // and do not exceed it.
        var plOpening = Round(plOpeningEffect);
        // The P&L opening effect is used only when it has the same sign as the tail and does not
        // exceed it, so it can shrink the gap but never flip or overshoot it. Otherwise the whole
        // gap stays unreconciled.
        if (plOpening != 0m && tail != 0m && Math.Sign(plOpening) == Math.Sign(tail) && Math.Abs(plOpening) <= Math.Abs(tail))
        {
            categories.Add(new ProfitFundMovementCategoryDto(
                "pl-opening-balances",
                "Opening balances of income / expense ledgers (brought forward into profit)",
                SideAdjustment, 0m, 0m, plOpening, plOpening, Math.Abs(plOpening),
                plOpening > 0m ? "Applied" : "Sourced", [], 0m));
            tail = Round(tail - plOpening);
        }

        var unreconciled = tail;
        // With this row added, the category effects sum exactly to net profit plus add-backs.
        if (unreconciled != 0m)
            categories.Add(new ProfitFundMovementCategoryDto(
                "unreconciled",
                "Other / Unreconciled",
                SideAdjustment, 0m, 0m, unreconciled, unreconciled, Math.Abs(unreconciled),
                unreconciled > 0m ? "Applied" : "Sourced", [], 0m));

        // Amount is the absolute effect, so both lists sort largest first. Categories with zero
        // effect were never added.
        var applied = categories.Where(c => c.Effect > 0m).OrderByDescending(c => c.Amount).ToList();
        var sourced = categories.Where(c => c.Effect < 0m).OrderByDescending(c => c.Amount).ToList();
        var totalApplied = Round(applied.Sum(c => c.Amount));
        var totalSourced = Round(sourced.Sum(c => c.Amount));
        // Funds available are adjusted profit plus every source. The final figure is available
        // minus applied, shown alongside.
        var totalAvailable = Round(netProfitAdjusted + totalSourced);

        return new ProfitFundMovementDto(
            fromDate, toDate, roundedNetProfit, totalApplied, totalSourced, applied, sourced, unreconciled, stockFromLedger, addBacks,
            totalAddBack, netProfitAdjusted, totalAvailable, totalApplied, Round(totalAvailable - totalApplied));
    }

    /// <summary>
    /// The category's displayed movement is the sign-adjusted closing minus opening and excludes
    /// the add-back, while the effect includes it. The two can therefore differ by the addBack
    /// value.
    /// </summary>
    private static ProfitFundMovementCategoryDto MakeCategory(Kind kind, decimal opening, decimal closing,
        decimal effect, IReadOnlyList<ProfitFundMovementLedgerDto> ledgers, decimal addBack = 0m)
        => new(kind.Key, kind.Label, kind.Side, opening, closing, Round(closing - opening), effect,
            Math.Abs(effect), effect > 0m ? "Applied" : "Sourced", ledgers, addBack);

    /// <summary>
    /// All figures are rounded to two decimals with halves away from zero, so 0.005 becomes 0.01
    /// and −0.005 becomes −0.01.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private sealed class Bucket(Kind kind)
    {
        public Kind Kind { get; } = kind;
        public decimal OpeningNet { get; set; }
        public decimal ClosingNet { get; set; }
        public List<ProfitFundMovementLedgerDto> Ledgers { get; } = [];
    }
}

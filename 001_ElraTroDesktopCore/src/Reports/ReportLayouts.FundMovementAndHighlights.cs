/*
 * Turns four report payloads into TabulatedReport tables: where the profit's funds came from and
 * went, a period comparison of sales and purchase, supplier tie-up progress, and quick highlights.
 * It also provides the public lookup over the Builders map and small helpers that package tables
 * and summary cards. Each layout reads fields from the JsonElement, appends rows to a table in
 * display order, and hands the finished tables to One or Many. The fund movement layout is the
 * largest: it builds two sheets, takes insight lines from PfmInsights and PfmDescribe, computes
 * shares with PfmShare, and spells out its arithmetic in a banner. Build runs whichever builder is
 * registered under a key and supplies a new LayoutContext when none is passed.
 */
using System.Text.Json;
using System.Linq;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// Turns each report's JSON payload into a <see cref="TabulatedReport"/> - the single shape every
/// output renders. Payload fields are the exact names the server returns.
/// </summary>
public static partial class ReportLayouts
{
    // ─── PFM - Where the funds came from and where they went ───────────────────────────────────────
    //
    // The payload already groups the ledgers into categories, so this layout never names a specific
    // account. It only arranges the categories into "generated / sources / applications" and works
    // out the plain-English insights.

    private static TabulatedReport ProfitFundMovement(JsonElement r)
    {
        // A negative net drives every loss wording below: the row and card labels, the banner
        // prefix and the Bad tone on the first summary card.
        var net = J.D(r, "netProfit");
        var isLoss = net < 0m;
        var used = J.A(r, "applications").ToList();
        var sources = J.A(r, "sources").ToList();
        var addBacks = J.A(r, "addBacks").ToList();

        // The server's totals are used when present; otherwise the amounts are summed here. For
        // example, applications of 600 and 400 give 1,000, the base that every share percentage is
        // measured against.
        var totalUsed = J.Has(r, "totalApplied") ? J.D(r, "totalApplied") : used.Sum(a => J.D(a, "amount"));
        var totalAdd = J.Has(r, "totalAddBacks") ? J.D(r, "totalAddBacks") : addBacks.Sum(a => J.D(a, "amount"));
        // Only an exact zero difference counts as matched. Any non-zero amount switches the final
        // total row, the last summary card and the banner to the not-matched wording.
        var matched = J.D(r, "fundsDifference") == 0m;

        // ── Sheet 1: where the funds WENT ──────────────────────────────────────
        var appTable = new TB("Where the funds were used")
            .Text("Used for", 260).Amt("Amount (₹)").Pct("Share");

        // Every share uses totalUsed as its base, so after rounding to one decimal the shares add
        // up to about 100.
        foreach (var c in used)
        {
            appTable.Row(new object[] { J.S(c, "label"), J.D(c, "amount"), PfmShare(J.D(c, "amount"), totalUsed) });
        }
        // The placeholder keeps the sheet from being empty; its amount and share cells stay null.
        if (used.Count == 0)
        {
            appTable.Row(new object?[] { "Nothing was applied in this period.", null, null });
        }
        // The amount comes from the payload's totalFundsUsed, not from totalUsed. The share cell
        // shows 100 only when there is at least one application row; otherwise it is left empty.
        appTable.Total(new object?[] { "Total funds used", J.D(r, "totalFundsUsed"), used.Count > 0 ? 100m : null });

        // Each insight goes in as a single-cell row, with its Warn flag passed as the last Row
        // argument.
        var insightRows = new TB("What this tells you").Text("Insight", 520);
        foreach (var (text, warn) in PfmInsights(r, net, used, sources, addBacks, totalUsed, totalAdd))
        {
            insightRows.Row(new object?[] { text }, ReportRowKind.Detail, 0, null, null, null, warn);
        }

        // ── Sheet 2: the working - every ledger behind the figures ─────────────
        var tb = new TB("Profit Fund Movement")
            .Text("Particulars", 340).Amt("Opening").Amt("Closing").Amt("Change").Amt("Amount (₹)");

        // Writes one row per category and then one indented row per ledger under it. A category
        // that has ledgers gets a link id of prop plus its key, such as "sources:stock". That
        // category row becomes a Subtotal, and its ledger rows name it as their parent. A category
        // without ledgers gets no link and stays a plain Detail row.
        void Categories(List<JsonElement> items, string prop)
        {
            foreach (var c in items)
            {
                var ledgers = J.A(c, "ledgers").ToList();
                var link = ledgers.Count > 0 ? prop + ":" + J.S(c, "key") : null;
                // Adjustment-side categories have no balance of their own, so their opening,
                // closing and change cells are left null and only the amount shows.
                var adj = J.S(c, "side") == "Adjustment";
                var addBack = J.D(c, "addBack");
                // When a category carries an add-back, its label explains how the amount was
                // built. For example, a change in books of 800 plus 200 of non-cash expense gives
                // the 1,000 shown.
                var label = J.S(c, "label") + (addBack != 0m
                    ? $"  (change in books {Fmt.AmtZero(J.D(c, "movement"))} + {Fmt.AmtZero(addBack)} non-cash expense added back)"
                    : string.Empty);
                tb.Row(new object?[] { label,
                    adj ? null : J.D(c, "openingBalance"), adj ? null : J.D(c, "closingBalance"),
                    adj ? null : J.D(c, "movement"), J.D(c, "amount") },
                    link == null ? ReportRowKind.Detail : ReportRowKind.Subtotal, 0, null, link);
                // Ledger effects keep their sign under Applied categories and are negated under
                // any other direction. A ledger that works against its category's direction
                // therefore shows a negative value, and that negative also sets the row's last
                // flag.
                var positive = J.S(c, "direction") == "Applied";
                foreach (var l in ledgers)
                {
                    var value = positive ? J.D(l, "effect") : -J.D(l, "effect");
                    var gname = J.S(l, "groupName");
                    // The group name is appended only when it is non-empty and differs from the
                    // ledger name, so a ledger is never shown as "X · X".
                    var detail = J.S(l, "ledgerName") + (gname.Length > 0 && gname != J.S(l, "ledgerName") ? "  ·  " + gname : string.Empty);
                    tb.Row(new object?[] { detail, J.D(l, "openingBalance"), J.D(l, "closingBalance"),
                        J.D(l, "movement"), value },
                        ReportRowKind.Detail, 1, M.Ledger(l), null, link, value < 0m);
                }
            }
        }

        // Section 1 starts from the net figure and adds each non-cash charge as an indented row,
        // naming the ledger it was credited to.
        tb.Heading("1. Funds generated by operations - profit, plus charges inside it that took no cash out");
        tb.Detail(new object?[] { isLoss ? "Net loss" : "Net profit earned", null, null, null, net });
        foreach (var a in addBacks)
        {
            tb.Row(new object?[] { $"Add back: {J.S(a, "ledgerName")} (charged to profit, no cash paid · other side: {J.S(a, "creditedTo")})", null, null, null, J.D(a, "amount") },
                ReportRowKind.Detail, 1, M.Ledger(a));
        }
        // The subtotal is the server's fundsFromOperations rather than net plus add-backs summed
        // here, so it always agrees with the figure used in the banner and cards.
        tb.Row(new object?[] { "Funds generated by operations", null, null, null, J.D(r, "fundsFromOperations") }, ReportRowKind.Subtotal);

        tb.Heading("2. Funds available - funds generated, plus balances that shrank or liabilities and capital that grew");
        // Section 2 repeats the operations figure as its first line, so sources read as additions
        // to it.
        tb.Detail(new object?[] { "Funds generated by operations", null, null, null, J.D(r, "fundsFromOperations") });
        Categories(sources, "sources");
        tb.Row(new object?[] { "Total funds available", null, null, null, J.D(r, "totalFundsAvailable") }, ReportRowKind.Subtotal);

        tb.Heading("3. Funds used - balances that grew (stock, customers, cash, assets) or liabilities paid down (suppliers, loans)");
        // With no applications, the section still gets a line of its own before the (empty)
        // category pass.
        if (used.Count == 0)
        {
            tb.Detail(new object?[] { "Nothing was applied in this period." });
        }
        Categories(used, "applications");
        tb.Row(new object?[] { "Total funds used", null, null, null, J.D(r, "totalFundsUsed") }, ReportRowKind.Subtotal);
        // The last row shows the server's difference between available and used, flagged as an
        // alert whenever it is not zero.
        tb.Row(new object?[] { matched ? "Funds available − funds used  ✓ matched" : "Funds available − funds used  (does not match)", null, null, null, J.D(r, "fundsDifference") },
            ReportRowKind.Total, 0, null, null, null, alert: !matched);

        tb.Condensed();

        // The banner's released / raised figure prefers totalSourced and otherwise sums the source
        // amounts.
        var unrec = J.D(r, "unreconciledAmount");
        var available = J.Has(r, "totalSourced") ? J.D(r, "totalSourced") : sources.Sum(c => J.D(c, "amount"));
        // The three sheets are passed in reading order: uses, insights, then the full working.
        // They come with five summary cards, from net figure through to available versus used.
        var t = Many(
            [
                appTable.Done(),
                insightRows.Done(),
                tb.Done((J.B(r, "stockFromLedger") ? "Stock is taken from the Stock-in-Hand ledger. " : string.Empty) +
                    "Opening / Closing show each balance in its natural direction (assets as debit, liabilities as credit). Only depreciation-type charges and unpaid provisions are added back; expenses paid through bank stay in profit. " +
                    "Click a line (▸) to see its ledgers."),
            ],
            Money(isLoss ? "Net loss" : "Net profit earned", Math.Abs(net), isLoss ? SummaryTone.Bad : SummaryTone.Good),
            Money("+ Non-cash charges added back", totalAdd),
            Card("= Funds generated", (J.D(r, "fundsFromOperations") < 0m ? "-₹" : "₹") + Fmt.AmtZero(Math.Abs(J.D(r, "fundsFromOperations")))),
            Money("Funds used", J.D(r, "totalFundsUsed")),
            Card("Available vs used", "₹" + Fmt.AmtZero(J.D(r, "totalFundsAvailable")) + " · " + (matched ? "matched" : "does not match"),
                matched ? SummaryTone.Good : SummaryTone.Warning));

        // The banner spells out the arithmetic in one sentence, for example "Net profit ₹1,000 +
        // non-cash charges ₹200 = funds generated ₹1,200". For a loss the net amount is shown as
        // "−₹", and the unreconciled sentence appears only when that amount is non-zero.
        t.Banner = (isLoss ? "Net loss −₹" : "Net profit ₹") + Fmt.AmtZero(Math.Abs(net))
            + (totalAdd > 0m ? " + non-cash charges ₹" + Fmt.AmtZero(totalAdd) : string.Empty)
            + " = funds generated ₹" + Fmt.AmtZero(J.D(r, "fundsFromOperations"))
            + ". Funds generated + funds released / raised ₹" + Fmt.AmtZero(available) + " = funds available ₹" + Fmt.AmtZero(J.D(r, "totalFundsAvailable"))
            + ", and funds used are ₹" + Fmt.AmtZero(J.D(r, "totalFundsUsed"))
            + (matched ? " - the two match." : " - these do not match.")
            + (unrec != 0m ? " ₹" + Fmt.AmtZero(Math.Abs(unrec)) + " could not be traced to a balance-sheet line (usually a difference in opening balances) and is shown as \"Other / Unreconciled\"." : string.Empty);
        return t;
    }

    /// <summary>
    /// Gives a percentage to one decimal: it scales by 1000, rounds away from zero, then divides by
    /// 10. For example, part 1 of whole 16 gives 62.5, which rounds to 63, so 6.3. A zero or
    /// negative whole returns 0 instead of dividing.
    /// </summary>
    private static decimal PfmShare(decimal part, decimal whole)
        => whole > 0m ? Math.Round(part / whole * 1000m, MidpointRounding.AwayFromZero) / 10m : 0m;

    /// <summary>
    /// Always drops the sign, so callers that need a minus add "-" themselves, as the add-back
    /// insight does.
    /// </summary>
    private static string PfmRupees(decimal v) => "₹" + Fmt.AmtZero(Math.Abs(v));

    // One plain-English line per category, from the row's own amount and which way it moved.
    private static (string Text, bool Warn) PfmDescribe(JsonElement c)
    {
        // The wording depends on the category key and on whether the category was Applied. Warn is
        // true where funds are tied up or drawn from outside the profit: stock or receivables
        // growing, cash falling, creditors growing, fresh borrowings, and the unreconciled
        // leftover. The amount is always shown as a positive sum.
        var amt = PfmRupees(J.D(c, "amount"));
        var applied = J.S(c, "direction") == "Applied";
        switch (J.S(c, "key"))
        {
            case "stock": return applied
                ? ("Stock grew by " + amt + " - that part of the profit is tied up in inventory, not in cash.", true)
                : ("Stock came down by " + amt + " - inventory was converted back into funds.", false);
            case "receivables": return applied
                ? ("Receivables grew by " + amt + " - that part of the profit is still with customers and needs collecting.", true)
                : (amt + " was collected from customers - receivables fell.", false);
            case "cash-bank": return applied
                ? ("Cash and bank balances grew by " + amt + " - profit is sitting as ready funds.", false)
                : ("Cash and bank balances fell by " + amt + " - funds were drawn down.", true);
            case "fixed-assets": return applied
                ? (amt + " was spent on fixed assets (at cost - depreciation is added back to the profit) - funds reinvested in the business.", false)
                : ("Fixed assets reduced by " + amt + " (after depreciation) - sales proceeds released funds.", false);
            case "investments": return applied
                ? (amt + " was put into investments.", false)
                : ("Investments reduced by " + amt + " - funds were released.", false);
            case "advances-deposits": return applied
                ? (amt + " was given out as loans, advances or deposits.", false)
                : (amt + " came back from loans, advances or deposits given.", false);
            case "payables": return applied
                ? ("Creditors were reduced by " + amt + " - profit was used to pay suppliers.", false)
                : ("Creditors grew by " + amt + " - suppliers' credit funded part of the business.", true);
            case "borrowings": return applied
                ? (amt + " of loans and borrowings were repaid.", false)
                : (amt + " of fresh loans and borrowings were raised.", true);
            case "duties-taxes": return applied
                ? ("Duties and taxes payable were reduced by " + amt + " - taxes were paid.", false)
                : ("Duties and taxes payable grew by " + amt + " - funds held for the government, to be paid later.", false);
            case "provisions": return applied
                ? ("Provisions were utilised by " + amt + ".", false)
                : (amt + " was set aside as provisions.", false);
            case "capital": return applied
                ? ("Capital and reserves reduced by " + amt + " - owner withdrawals, dividends or appropriations.", false)
                : ("Capital and reserves grew by " + amt + " - capital introduced or profit appropriated to reserves.", false);
            case "pl-opening-balances": return (amt + " of the profit comes from opening balances of income / expense ledgers brought forward into this period - no balance-sheet line moved for it.", false);
            case "unreconciled": return (amt + " of the profit could not be traced to a balance-sheet line (for example a difference in opening balances). It is shown openly as \"Other / Unreconciled\".", true);
            // Any key not listed falls back to a generic line from the movement. A movement of
            // exactly 0 reads as "increased by ₹0".
            default: return ($"{J.S(c, "label")} {(J.D(c, "movement") >= 0m ? "increased" : "decreased")} by {PfmRupees(J.D(c, "movement"))}.", false);
        }
    }

    private static List<(string Text, bool Warn)> PfmInsights(JsonElement r, decimal netProfit,
        List<JsonElement> applications, List<JsonElement> sources, List<JsonElement> addBacks, decimal totalApplied, decimal totalAddBacks)
    {
        var rows = new List<(string Text, bool Warn)>();
        var isLoss = netProfit < 0m;

        // The early exit needs all three conditions. Add-backs alone, with zero profit and no
        // movement, still fall through to the lines below.
        if (netProfit == 0m && applications.Count == 0 && sources.Count == 0)
        {
            return new List<(string, bool)> { ("No profit or balance-sheet movement was found in this period.", false) };
        }

        // The first application is reported as the largest use of funds. The list is not sorted
        // here, so the payload's order decides which one it is.
        if (applications.Count > 0)
        {
            var top = applications[0];
            var pct = PfmShare(J.D(top, "amount"), totalApplied);
            // Both wordings use absolute amounts. A loss of 500 reads "a net loss of ₹500", and
            // the share is formatted with at most one decimal.
            rows.Add((isLoss
                ? $"The business made a net loss of {PfmRupees(netProfit)}. The largest use of funds was {J.S(top, "label")} ({PfmRupees(J.D(top, "amount"))}, {pct:0.#}% of all funds applied)."
                : $"The largest share of this period's funds went into {J.S(top, "label")}: {PfmRupees(J.D(top, "amount"))} ({pct:0.#}% of all funds applied).", false));
        }

        // At most three ledger names are listed. For a loss the minus signs are written by hand: a
        // loss of 500 with 200 added back and operations at -300 reads "Net loss -₹500 + ₹200 … =
        // -₹300".
        if (totalAddBacks > 0m)
        {
            var names = string.Join(", ", addBacks.Take(3).Select(a => J.S(a, "ledgerName")));
            rows.Add(($"{(isLoss ? "Net loss" : "Net profit")} {(isLoss ? "-" : string.Empty)}{PfmRupees(netProfit)} + {PfmRupees(totalAddBacks)} of non-cash charges" + (names.Length > 0 ? " (" + names + ")" : string.Empty) + $" = {(J.D(r, "fundsFromOperations") < 0m ? "-" : string.Empty)}{PfmRupees(J.D(r, "fundsFromOperations"))} of funds generated by operations.", false));
        }

        // The remaining lines come from applications and sources together, largest amount first.
        // The first application is skipped because the opening line already covered it. The loop
        // stops once five lines exist, though the unreconciled and stock lines below can still be
        // added after that.
        foreach (var c in applications.Concat(sources).OrderByDescending(c => J.D(c, "amount")).ToList())
        {
            if (rows.Count >= 5)
            {
                break;
            }
            if (rows.Count > 0 && applications.Count > 0 && c.Equals(applications[0]))
            {
                continue;
            }
            rows.Add(PfmDescribe(c));
        }

        // The unreconciled leftover is not a "use" that can be picked as the largest, so say it here.
        var unrec = applications.Concat(sources).FirstOrDefault(c => J.S(c, "key") == "unreconciled");
        // FirstOrDefault yields an Undefined element when no category has the unreconciled key.
        // The text check stops a second copy, because PfmDescribe's unreconciled line contains
        // "Unreconciled".
        if (unrec.ValueKind != JsonValueKind.Undefined && !rows.Any(i => i.Text.Contains("Unreconciled")))
        {
            rows.Add(PfmDescribe(unrec));
        }

        // The stock note is always appended last when the flag is set, even past the five-line
        // cap.
        if (J.B(r, "stockFromLedger"))
        {
            rows.Add(("Stock is taken from the Stock-in-Hand ledger (your company is not integrated with inventory).", false));
        }

        return rows;
    }

    // ─── ESUM - Sales, purchase and gross profit for the standard periods ───────────────────────────

    private static TabulatedReport ExecutiveSummary(JsonElement r)
    {
        // There is one row per fixed period, each current period followed by its previous one.
        // Rows whose label starts with "This", plus Today, are Subtotals so the current figures
        // stand out. The percentage and unit cells are cast to decimal? to suit those column
        // types.
        var tb = new TB("Period Comparison")
            .Text("Period", 180).Amt("Sales").Amt("Purchase").Amt("Gross Profit").Pct("GP %").Qty("Sales Units").Qty("Purchase Units");
        foreach (var (label, key) in new[]
        {
            ("Today", "thisDay"), ("Yesterday", "prevDay"),
            ("This Week", "thisWeek"), ("Previous Week", "prevWeek"),
            ("This Month", "thisMonth"), ("Previous Month", "prevMonth"),
            ("This Financial Year", "thisFinYear"), ("Previous Financial Year", "prevFinYear"),
        })
        {
            var p = J.O(r, key);
            tb.Row(new object?[] { label, J.D(p, "sales"), J.D(p, "purchase"), J.D(p, "grossProfit"), (decimal?)J.D(p, "grossProfitMarginPercent"), (decimal?)J.D(p, "salesUnits"), (decimal?)J.D(p, "purchaseUnits") },
                label.StartsWith("This") || label == "Today" ? ReportRowKind.Subtotal : ReportRowKind.Detail);
        }
        var group = J.S(r, "itemGroupName");
        // The item-group note is added only when the payload names a group; otherwise the table
        // gets no footnote.
        return One(tb.Done(string.IsNullOrEmpty(group) ? null : "Sales, Purchase and GP limited to item group: " + group));
    }

    // ─── SUPTIE - Supplier tie-ups: how close each is to its next slab, and the reward earned ──────
    //
    // One group per scheme: its slab terms, then its current and past windows (the running one
    // first). The payload carries the scheme terms, the status of every window (Achieved / Running /
    // Missed), the slab reached and the next one to reach, plus - for a running window - the days
    // left and the pace needed. So the report never derives the ladder logic: it reads the figures.

    private static TabulatedReport SupplierTieUps(JsonElement r)
    {
        // Ten columns, where the last three only make sense for a window still in progress. They
        // stay empty on the other rows.
        var tb = new TB("Supplier Tie-up Progress")
            .Text("Tie-up / period", 280).Text("Status", 90).Amt("Bought").Text("Reward earned", 200)
            .Amt("Next slab target").Text("Next reward", 200).Amt("Short by").Cnt("Days left").Amt("Needed per day").Amt("At this pace");

        var any = false;
        foreach (var sc in J.A(r, "schemes"))
        {
            any = true;
            // This id becomes the parent of every row under the scheme, so each tie-up folds as
            // one group.
            var group = "st" + J.S(sc, "schemeId");
            // A basis containing "Quantity", in any case, switches the heading text to "by
            // quantity"; anything else reads as purchase value.
            var qty = J.S(sc, "basis").Contains("Quantity", StringComparison.OrdinalIgnoreCase);
            var scBrand = J.S(sc, "brand");
            // The brand is added in brackets only when it is non-empty; the null-conditional also
            // covers a null brand.
            var head = J.S(sc, "name") + " - " + J.S(sc, "supplierName") + (scBrand?.Length > 0 ? " (" + scBrand + ")" : "");
            // Each slab renders as target, arrow, reward kind, value and note. The value is left
            // out when it is zero, and the result is trimmed. The slabs are then joined with " · "
            // in payload order.
            var terms = string.Join(" · ", J.A(sc, "slabs").Select(x => $"{J.D(x, "target"):N0} → {J.S(x, "rewardKind")} {(J.D(x, "rewardValue") > 0m ? J.D(x, "rewardValue").ToString("0.##") : "")} {J.S(x, "rewardNote")}".Trim()));

            tb.Row(new object?[] { head, J.S(sc, "period"), null, (qty ? "by quantity" : "by purchase value") + (J.S(sc, "itemGroupName") is { Length: > 0 } ig ? " · items: " + ig : "") },
                ReportRowKind.Group, 0, new ReportRowMetadata
                {
                    LedgerId = J.G(sc, "supplierLedgerId"),
                    LedgerName = J.S(sc, "supplierName"),
                    PeriodFrom = J.Dt(sc, "validFrom"),
                    PeriodTo = J.Dt(sc, "validTo"),
                }, group);

            // The plain-English terms line is the same for every window, so it goes once under the
            // tie-up's name.
            tb.Row(new object?[] { "Slabs: " + terms }, ReportRowKind.Heading, 1, null, null, group);

            // The current window first - the running one is what the reader is here to act on.
            foreach (var w in J.A(sc, "windows").Where(w => J.S(w, "status") != "Upcoming")
                .OrderByDescending(w => J.S(w, "status") is "Running" or "Achieved" ? 1 : 0).ThenByDescending(w => J.Dt(w, "from")))
            {
                var status = J.S(w, "status");
                // Upcoming windows are filtered out above, and Running or Achieved ones are sorted
                // before the rest, newest first within each group. An Achieved window also counts
                // as running here, so it still shows days left, needed per day and projected.
                // Missed windows leave those cells empty and are flagged as alerts.
                var isRunning = status is "Running" or "Achieved";
                tb.Row(new object?[] { J.S(w, "label"), status, J.D(w, "achieved"),
                    J.S(w, "reachedReward"), J.DN(w, "nextTarget"), J.S(w, "nextReward"),
                    J.DN(w, "nextTarget") is not null ? J.D(w, "shortfall") : null,
                    isRunning ? J.I(w, "daysLeft") : null, isRunning ? (object?)J.D(w, "neededPerDay") : null,
                    isRunning ? (object?)J.D(w, "projected") : null },
                    ReportRowKind.Detail, 1, new ReportRowMetadata
                    {
                        LedgerId = J.G(sc, "supplierLedgerId"),
                        LedgerName = J.S(sc, "supplierName"),
                        PeriodFrom = J.Dt(w, "from"),
                        PeriodTo = J.Dt(w, "to"),
                    }, parent: group, alert: status == "Missed");
            }

            // A scheme's notes get a row of their own only when they are non-empty.
            if (J.S(sc, "notes") is { Length: > 0 })
            {
                tb.Row(new object?[] { J.S(sc, "notes") }, ReportRowKind.Heading, 1, null, null, group);
            }
        }

        // With no schemes, a single guidance row keeps the table from being empty.
        if (!any)
        {
            tb.Row(new object?[] { "No supplier tie-up yet - add one under Transactions › Supplier Tie-ups." });
        }

        return One(tb.Done("As on " + Fmt.Date(J.Dt(r, "asOfDate")) + " · purchases before tax less purchase returns · click a period for the supplier's ledger"));
    }

    // ─── QH - Quick Highlights: the few things worth looking at before anything else ────────────────

    private static TabulatedReport QuickHighlights(JsonElement r)
    {
        // Each highlight becomes a folding group: the priority row, an optional caption, its party
        // or item rows, and an optional link to the report behind it.
        var tb = new TB("Quick Highlights - Top 5 Priorities")
            .Cnt("#").Text("Priority / party or item", 300).Text("What it means / details", 420).Amt("Amount").Text("What to do", 300);

        var any = false;
        foreach (var h in J.A(r, "highlights"))
        {
            any = true;
            var rank = J.I(h, "rank");
            // The group id comes from the rank alone, so two highlights with the same rank would
            // share one group.
            var group = "qh" + rank;
            var pf = J.Dt(h, "fromDate");
            var pt = J.Dt(h, "toDate");

            var sign = J.S(h, "sign");
            // A sign containing "neg" or "bad", in any case, marks the priority row as an alert.
            var warn = sign.Contains("neg", StringComparison.OrdinalIgnoreCase) || sign.Contains("bad", StringComparison.OrdinalIgnoreCase);

            // The priority itself - what it is and why it is called out, with the action to take.
            tb.Row(new object?[] { rank, J.S(h, "title"), J.S(h, "summary"), null, J.S(h, "suggestedAction") },
                ReportRowKind.Group, 0, new ReportRowMetadata { PeriodFrom = pf, PeriodTo = pt }, group, alert: warn);

            // What the drill-down rows actually are - "Parties" or "Items" - set off once above them.
            var capOneP = J.S(h, "detailsCaption");
            // The caption shows "from to to" when both dates exist, "as on" when only the end date
            // does, and nothing otherwise.
            if (capOneP.Length > 0)
            {
                tb.Row(new object?[] { null, capOneP, pf is not null && pt is not null ? Fmt.Date(pf) + " to " + Fmt.Date(pt) : (pt is not null ? "as on " + Fmt.Date(pt) : null) },
                    ReportRowKind.Heading, 1, null, null, group);
            }

            // The drill-down behind it - a party (ledger) or an item (stock item), straight into the grid.
            foreach (var d in J.A(h, "details"))
            {
                // A detail row can carry both a ledger and a stock item id. The action text
                // prefers the ledger, and each name is copied only beside the id it belongs to.
                var lg = J.G(d, "ledgerId");
                var si = J.G(d, "stockItemId");
                var nm = J.S(d, "name");
                tb.Row(new object?[] { null, nm, J.S(d, "note"), J.D(d, "amount"), lg is not null ? "Open the ledger" : (si is not null ? "Open the item" : null) },
                    ReportRowKind.Detail, 1, new ReportRowMetadata
                    {
                        LedgerId = lg,
                        LedgerName = lg is not null ? nm : null,
                        StockItemId = si,
                        StockItemName = si is not null ? nm : null,
                        PeriodFrom = pf,
                        PeriodTo = pt,
                    }, key: null, parent: group);
            }

            // The report that measures this priority - linked whenever the highlight names one.
            var key = J.S(h, "reportKey");
            // The link row appears only when a report key is given, and its period cell is filled
            // only when both dates exist.
            if (key is { Length: > 0 })
            {
                tb.Row(new object?[] { null, "Open " + J.S(h, "reportLabel") + " →",
                        pf is not null && pt is not null ? Fmt.Date(pf) + " to " + Fmt.Date(pt) : null },
                        ReportRowKind.Detail, 1, new ReportRowMetadata { ReportKey = key, PeriodFrom = pf, PeriodTo = pt }, parent: group);
            }
        }

        // With no highlights, one reassuring row stands in for the list.
        if (!any)
        {
            tb.Row(new object?[] { null, "Nothing needs attention right now", "No overdue bills, losses, dead stock or cash shortfall crossed its alert level." });
        }

        return One(tb.Done("As on " + Fmt.Date(J.Dt(r, "asOfDate")) + " · click a priority to see the parties / items behind it"));
    }

    /// <summary>
    /// Keys copies the builder keys into a new list on every call.
    /// </summary>
    public static bool Has(string key) => Builders.ContainsKey(key);

    public static IReadOnlyList<string> Keys => Builders.Keys.ToList();

    /// <summary>Extra tokens a report's layout reads beyond the report itself.</summary>
    public static IReadOnlyList<string> AuxFor(string key) => Aux.TryGetValue(key, out var a) ? a : Array.Empty<string>();

    /// <summary>
    /// An unknown key returns null rather than throwing. A missing context is replaced with a fresh
    /// LayoutContext before the builder runs.
    /// </summary>
    public static TabulatedReport? Build(string key, JsonElement root, LayoutContext? ctx = null)
        => Builders.TryGetValue(key, out var b) ? b(root, ctx ?? new LayoutContext()) : null;

    // ─── small builders so each layout reads as a list of rows ─────────────────

    private static TabulatedReport One(ReportTable t, params ReportSummaryItem[] summary)
    {
        // Wraps one table and any number of summary cards into a report.
        var report = new TabulatedReport { Tables = { t } };
        report.Summary.AddRange(summary);
        return report;
    }

    /// <summary>
    /// Same as One, for several tables kept in the order given.
    /// </summary>
    private static TabulatedReport Many(IEnumerable<ReportTable> tables, params ReportSummaryItem[] summary)
    {
        var report = new TabulatedReport();
        report.Tables.AddRange(tables);
        report.Summary.AddRange(summary);
        return report;
    }

    /// <summary>
    /// Cards default to the Neutral tone unless a layout asks for Good, Bad or Warning.
    /// </summary>
    private static ReportSummaryItem Card(string label, string value, SummaryTone tone = SummaryTone.Neutral)
        => new(label, value) { Tone = tone };

    /// <summary>
    /// Money only puts ₹ in front, so the net card passes Math.Abs(net) and carries the loss in its
    /// label and tone.
    /// </summary>
    private static ReportSummaryItem Money(string label, decimal v, SummaryTone tone = SummaryTone.Neutral)
        => Card(label, "₹" + Fmt.AmtZero(v), tone);
}

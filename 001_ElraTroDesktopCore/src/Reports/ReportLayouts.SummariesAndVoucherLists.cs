/*
 * Lays out server JSON reports as on-screen tables with summary cards. Each builder reads one JSON
 * element and declares a table's columns in order. It then adds detail, group or total rows whose
 * cells must match those columns one for one, and hands the finished tables with their cards to
 * One or Many. Most totals are read straight from the server's totals. Overdue bills, counter
 * units and the voucher exception totals are instead summed here from the rows actually shown.
 * SummarySide builds each half of the two-sided monthly summaries, and Spaced splits run-together
 * words for display; no state is shared between calls.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// Every report that opens in its own tab. Each builder turns the server's JSON report into a
/// <see cref="TabulatedReport"/>: a set of tables plus the summary cards.
/// The numbers and rows are always the ERP's own. Nothing in here invents data;
/// it only lays out what the API returned.
/// </summary>
public static partial class ReportLayouts
{
    private static TabulatedReport FundsFlow(JsonElement r)
    {
        var table = new TB("Funds Flow").Text("Month").Amt("Opening Working Capital").Amt("Closing Working Capital").Amt("Funds Flow");
        foreach (var m in J.A(r, "months"))
        {
            // A month with a negative Funds Flow is highlighted.
            var flow = J.D(m, "fundsFlow");
            // Each row passes the month's metadata, which the note below ties to double-clicking a
            // month. The final argument carries the negative-flow flag.
            table.Row([J.S(m, "monthLabel"), J.D(m, "openingWorkingCapital"), J.D(m, "closingWorkingCapital"), flow], ReportRowKind.Detail, 0, M.Month(m), null, null, flow < 0);
        }
        // The grand total takes the server's period figures rather than summing the month rows, so
        // it matches the report's own totals.
        table.Total(["Grand Total", J.D(r, "openingWorkingCapital"), J.D(r, "closingWorkingCapital"), J.D(r, "totalFundsFlow")]);

        return One(table.Done("Working Capital = Current Assets − Current Liabilities. Double-click a month for its Funds Flow Summary."),
        [
            Money("Opening Working Capital", J.D(r, "openingWorkingCapital")),
            Money("Closing Working Capital", J.D(r, "closingWorkingCapital")),
            Money("Funds Flow", J.D(r, "totalFundsFlow"), J.D(r, "totalFundsFlow") < 0 ? SummaryTone.Negative : SummaryTone.Positive)
        ]);
    }

    private static TabulatedReport CashBankSummary(JsonElement r)
    {
        // Grouped by ledger group: each group row carries the net of its ledgers' balances,
        // and what the API returns is what's shown.
        var table = new TB("Cash / Bank Summary").Text("Particulars").Bal("Closing Balance");
        // Groups are ordered by name and, below, ledgers by name within each group, so the layout
        // does not depend on the order the API sends lines in.
        foreach (var group in J.A(r, "lines").GroupBy(l => J.S(l, "groupName")).OrderBy(g => g.Key))
        {
            // The "g:" key marks this row as the parent that the ledger rows below attach to
            // through their last argument, so a group can expand and collapse them.
            var groupId = "g:" + group.Key;
            // The group's balance is formed from the summed debits and summed credits of its
            // ledgers. For example, 40,000 Dr of cash and 15,000 Cr of overdraft give the group a
            // 25,000 debit-side balance.
            table.Row([group.Key, Fmt.Bal(group.Sum(l => J.D(l, "debit")), group.Sum(l => J.D(l, "credit")))],
                ReportRowKind.Group, 0, null, groupId);
            foreach (var line in group.OrderBy(l => J.S(l, "ledgerName")))
            {
                table.Row([J.S(line, "ledgerName"), Fmt.Bal(J.D(line, "debit"), J.D(line, "credit"))],
                    ReportRowKind.Detail, 1, M.Ledger(line), null, groupId);
            }
        }

        // Net Cash & Bank = Σ debit − Σ credit: a bank overdraft nets down the grand total.
        // A nil net reads "0.00" on the total row and "Nil" on the summary card.
        decimal netCash = J.D(r, "totalDebit") - J.D(r, "totalCredit");
        // The net is taken from the server's totals, not from the group rows above.
        string netCashText = Fmt.Bal(netCash);
        table.Total(["Grand Total", netCashText is { Length: > 0 } ? netCashText : "0.00"]);

        return One(table.Done("Grand Total is the net Cash & Bank position: a bank overdraft simply reduces it."),
        [
            Card("Net Cash & Bank", netCashText is { Length: > 0 } ? netCashText : "Nil",
            netCash < 0 ? SummaryTone.Negative : SummaryTone.Positive)
        ]);
    }

    private static TabulatedReport AccountGroupSummary(JsonElement r)
    {
        // The server returns the groups depth-first, already in hierarchy order, with each row's
        // depth, so the parent of a row is the last open row one level up.
        var table = new TB("Group Summary").Text("Group").Bal("Closing Balance");
        // The server's order is kept as is; reordering these lines would break the parent tracking
        // below.
        var ids = J.A(r, "lines").ToList();

        // The expand keys of the current branch; a shallower row closes the deeper ones.
        var parentOf = new List<string?>();
        foreach (var line in ids)
        {
            var depth = J.I(line, "depth");
            // The server's group id is preferred as the key, and the name is used only when no id
            // comes back, so two groups with the same name under different parents do not share a
            // key when ids are present.
            var groupKey = "g:" + (J.G(line, "groupId")?.ToString() ?? J.S(line, "groupName"));

            // Trace for depths 0, 1, 2, 1 (rows A, B, C, D). A has no parent and leaves [A]. B's
            // parent is A, giving [A, B]. C's parent is B, giving [A, B, C]. For D the stack is
            // cut back to [A], so D's parent is A.
            while (parentOf.Count > depth)
            {
                parentOf.RemoveAt(parentOf.Count - 1);
            }

            var parentKey = parentOf.Count > 0 ? parentOf[^1] : null;
            table.Row([J.S(line, "groupName"), Fmt.Bal(J.D(line, "debit"), J.D(line, "credit"))],
                depth == 0 ? ReportRowKind.Group : ReportRowKind.Detail, depth, null, groupKey, parentKey);
            parentOf.Add(groupKey);
        }

        var net = J.D(r, "totalDebit") - J.D(r, "totalCredit");
        string netText = Fmt.Bal(net);
        // An empty balance text shows as "Nil" here.
        table.Total(["Grand Total", netText is { Length: > 0 } ? netText : "Nil"]);
        return One(table.Done(null));
    }

    private static TabulatedReport GroupVouchers(JsonElement r)
    {
        var groupName = J.S(r, "groupName");
        // An empty group name falls back to a generic title.
        var table = new TB(groupName is { Length: > 0 } ? groupName : "Group Vouchers").Date("Date").Text("Voucher No.").Text("Party").Text("Narration").Amt("Amount");
        foreach (var l in J.A(r, "lines"))
        {
            table.Row([
                J.Dt(l, "voucherDate"), J.S(l, "voucherNumber"), J.S(l, "partyName") is { Length: > 0 } party ? party : "—", J.S(l, "narration"), J.D(l, "amount")
            ], ReportRowKind.Detail, 0, M.Voucher(l));
        }
        table.Total(["Total", null, null, null, J.D(r, "total")]);
        // The count is read after the total row is added, so subtracting one leaves the number of
        // voucher rows.
        return One(table.Done(), [Card("Vouchers", Fmt.Cnt(table.Count - 1)), Money("Total", J.D(r, "total"))]);
    }

    private static TabulatedReport NegativeLedgers(JsonElement r)
    {
        var table = new TB("Negative Ledgers").Text("Ledger").Text("Group").Text("Expected").Text("Actual").Amt("Closing Balance");
        foreach (var l in J.A(r, "lines"))
        {
            // Every row is flagged, since everything in this list is a wrong-side balance.
            table.Row([J.S(l, "ledgerName"), J.S(l, "groupName"), J.S(l, "expectedBalanceType"), J.S(l, "actualBalanceType"), J.D(l, "closingBalance")],
                ReportRowKind.Detail, 0, M.Ledger(l), null, null, true);
        }
        // The count is read before any total row exists, so zero means the server returned no
        // ledgers.
        return One(table.Done(table.Count == 0
            ? "No ledgers are sitting on the wrong side as of this date."
            : "Ledgers whose closing balance is on the wrong side for their nature."));
    }

    private static TabulatedReport OverdueBills(JsonElement r, bool receivable)
    {
        var table = new TB(receivable ? "Overdue Receivables" : "Overdue Payables")
            .Text("Ledger").Text("Bill Reference").Date("Due Date").Cnt("Overdue Days").Amt("Pending Amount");

        decimal total = 0;
        // Only bills with at least one overdue day are kept, most overdue first. A bill due today
        // (0 days) or not yet due is dropped even if the server sent it.
        foreach (var b in J.A(r, receivable ? "receivables" : "payables").Where(b => J.I(b, "overdueDays") > 0).OrderByDescending(b => J.I(b, "overdueDays")))
        {
            // The total is summed here from the kept bills, so it always agrees with the visible
            // rows rather than with any server total.
            total += J.D(b, "pendingAmount");
            table.Row([J.S(b, "ledgerName"), J.S(b, "billReference"), J.Dt(b, "dueDate"), J.I(b, "overdueDays"), J.D(b, "pendingAmount")],
                ReportRowKind.Detail, 0, new ReportRowMetadata { LedgerId = J.G(b, "ledgerId"), LedgerName = J.S(b, "ledgerName") });
        }
        table.Total(["Total", null, null, null, total]);

        // The count is taken after the total row, hence the minus one. The amount card always uses
        // the warning tone.
        return One(table.Done(), [Card("Overdue Bills", Fmt.Cnt(table.Count - 1)), Money("Overdue Amount", total, SummaryTone.Warning)]);
    }

    private static TabulatedReport VoucherExceptions(JsonElement r, string title, string empty)
    {
        // The voucher exception lists share one shape; only those whose title starts with "Post"
        // carry a status column.
        bool hasStatus = title.StartsWith("Post", StringComparison.OrdinalIgnoreCase);

        var table = new TB(title).Date("Date").Text("Voucher No.").Text("Type").Text("Narration", w: 280).Amt("Amount");
        if (hasStatus)
        {
            table.Text("Status");
        }

        decimal total = 0;
        foreach (var v in J.Items(r))
        {
            total += J.D(v, "amount");
            // The cell order follows the columns above; the status cell is appended last to sit
            // under the status column.
            var cells = new List<object?> { J.Dt(v, "voucherDate"), J.S(v, "voucherNumber"), J.S(v, "voucherTypeName"), J.S(v, "narration"), J.D(v, "amount") };
            if (hasStatus)
            {
                cells.Add(J.S(v, "status"));
            }

            table.Row(cells.ToArray(), ReportRowKind.Detail, 0, new ReportRowMetadata { VoucherId = J.G(v, "id"), VoucherNumber = J.S(v, "voucherNumber") });
        }
        // A total row is only added when there are voucher rows, so an empty list shows just the
        // empty message.
        if (table.Count > 0)
        {
            // The status variant carries one more null so the total row has as many cells as the
            // table has columns.
            table.Row(hasStatus ? ["Total", null, null, null, total, null] : ["Total", null, null, null, total],
                ReportRowKind.Total, 0);
        }

        // Because the total row only exists when vouchers do, a zero count here still means no
        // vouchers.
        return One(table.Done(table.Count == 0 ? empty : null));
    }

    private static TabulatedReport VoucherItemProfitability(JsonElement r)
    {
        var items = new TB("Item Profitability")
            .Text("Item", w: 240).Qty("Qty").Rate("Sold At").Rate("Cost Price").Amt("Loss / Profit").Pct("%");

        // Each sold line's cost is broken down into the sources it was drawn from, with the rate
        // each came in at. Sources without a voucher show too, just without one to open.
        var segments = new TB("Cost Sources")
            .Text("Item", w: 200).Date("Date").Text("Voucher No", 120).Text("Voucher Type", 160).Qty("Qty").Rate("Rate").Amt("Amount");

        foreach (var l in J.A(r, "lines"))
        {
            var qty = J.D(l, "quantity");
            var unit = J.S(l, "unitSymbol");
            var gp = J.D(l, "grossProfit");

            // Cost price is cost of goods sold per unit, rounded to 2 places away from zero. For
            // example, a cost of 250 over a quantity of 3 gives 83.33. A zero quantity shows a
            // dash instead of dividing by zero.
            items.Row([J.S(l, "itemName"), Fmt.Qty(qty, unit), J.D(l, "rate"), qty == 0 ? (object)"—" : Math.Round(J.D(l, "cogs") / qty, 2, MidpointRounding.AwayFromZero), gp, J.D(l, "grossProfitPercent")],
                ReportRowKind.Detail, 0, M.Item(l), null, null, gp < 0);

            foreach (var c in J.A(l, "costSources"))
            {
                var type = J.S(c, "sourceTypeName");
                // A source with no voucher id gets no metadata, so its row shows but has nothing
                // to open.
                var source = M.Voucher(c, "sourceVoucherId");
                var meta = source.VoucherId is null
                    ? null
                    : new ReportRowMetadata { VoucherId = source.VoucherId, VoucherNumber = J.S(c, "sourceVoucherNumber") };
                // The type name falls back to the source category when it is empty. Quantities
                // reuse the sold line's unit.
                segments.Row([J.S(l, "itemName"), J.Dt(c, "sourceDate"), J.S(c, "sourceVoucherNumber"), type is { Length: > 0 } ? type : J.S(c, "sourceCategory"), Fmt.Qty(J.D(c, "quantity"), unit), J.D(c, "rate"), J.D(c, "amount")],
                    ReportRowKind.Detail, 0, meta);
            }
        }

        var totalGp = J.D(r, "totalGrossProfit");
        if (items.Count > 0)
        {
            // The total row fills only the profit column; the other columns have no meaningful
            // sum.
            items.Total(["Total", null, null, null, totalGp, null]);
        }

        var sheets = new List<ReportTable> { items.Done("Cost is the FIFO cost of the stock actually consumed for this sale (what it cost at the time), not today's purchase rate.") };
        // The cost-sources sheet is added only when at least one line had a cost source.
        if (segments.Count > 0)
        {
            sheets.Add(segments.Done("Where each cost came from. Double-click a row to open that voucher."));
        }

        // The banner states the overall verdict first.
        var table = Many(sheets,
        [
            Money("Sales Value", J.D(r, "totalSalesValue")),
            Money("Cost", J.D(r, "totalCogs")),
            Money(totalGp < 0 ? "Overall Loss" : "Overall Profit", Math.Abs(totalGp), totalGp < 0 ? SummaryTone.Negative : SummaryTone.Positive)
        ]);
        // Without item rows there is no verdict to state, so no banner is set.
        if (items.Count > 0)
        {
            table.Banner = totalGp < 0
                ? "This invoice made an overall loss of ₹" + Fmt.AmtZero(Math.Abs(totalGp))
                : "This invoice made an overall profit of ₹" + Fmt.AmtZero(totalGp);
        }
        return table;
    }

    private static TabulatedReport CashFlowSummary(JsonElement r)
    {
        var inflow = SummarySide("Inflow", J.A(r, "inflowLines"), J.D(r, "totalInflow"), "No inflow this month");
        var outflow = SummarySide("Outflow", J.A(r, "outflowLines"), J.D(r, "totalOutflow"), "No outflow this month");
        // Net flow is inflow minus outflow. For example, 50,000 in and 65,000 out give −15,000 in
        // the negative tone.
        var net = J.D(r, "totalInflow") - J.D(r, "totalOutflow");

        return Many([inflow, outflow],
        [
            Money("Inflow", J.D(r, "totalInflow"), SummaryTone.Positive),
            Money("Outflow", J.D(r, "totalOutflow"), SummaryTone.Negative),
            Money("Nett Flow", net, net < 0 ? SummaryTone.Negative : SummaryTone.Positive)
        ]);
    }

    private static TabulatedReport FundsFlowSummary(JsonElement r)
    {
        var sources = SummarySide("Sources", J.A(r, "sources"), J.D(r, "totalSources"), "No sources this month");
        var applications = SummarySide("Applications", J.A(r, "applications"), J.D(r, "totalApplications"), "No applications this month");
        // The working-capital increase is read from the server, not derived here from sources
        // minus applications.
        var wc = J.D(r, "workingCapitalIncrease");

        return Many([sources, applications],
        [
            Money("Sources", J.D(r, "totalSources")),
            Money("Applications", J.D(r, "totalApplications")),
            Money("Increase in Working Capital", wc, wc < 0 ? SummaryTone.Negative : SummaryTone.Positive)
        ]);
    }

    private static ReportTable SummarySide(string title, IEnumerable<JsonElement> lines, decimal total, string empty)
    {
        var table = new TB(title).Text("Particulars").Amt("Amount");
        // A flag is used because the lines can only be walked once here without knowing their
        // count in advance.
        bool any = false;
        foreach (var l in lines)
        {
            any = true;
            table.Row([J.S(l, "groupName"), J.D(l, "amount")]);
        }
        if (!any)
        {
            // With no lines, a single placeholder row carries the empty message so the side never
            // renders blank. The total row still follows.
            table.Row([empty, null]);
        }
        table.Total(["Total", total]);
        return table.Done();
    }

    private static TabulatedReport StockItemVouchers(JsonElement r)
    {
        // Profitability columns only where the lines actually carry them.
        bool withCost = J.A(r, "lines").Any(l => J.Has(l, "grossProfit"));
        var itemName = J.S(r, "itemName");
        var table = new TB(itemName is { Length: > 0 } ? "Sales of " + itemName : "Item Vouchers")
            .Date("Date").Text("Voucher No", w: 120).Text("Party", w: 240).Text("Narration", w: 220).Amt("Amount");
        if (withCost)
        {
            table.Amt("COGS").Amt("Gross Profit").Pct("GP %");
        }

        foreach (var l in J.A(r, "lines"))
        {
            // The cell order follows the five base columns; the profit cells are appended only
            // when those columns exist.
            List<object?> cells = [J.Dt(l, "voucherDate"), J.S(l, "voucherNumber"), J.S(l, "partyName"), J.S(l, "narration"), J.D(l, "amount")];
            if (withCost)
            {
                cells.AddRange([J.D(l, "cogs"), J.D(l, "grossProfit"), J.D(l, "grossProfitPercent")]);
            }

            // A row is flagged only when cost data is present and its profit is negative.
            table.Row(cells.ToArray(), ReportRowKind.Detail, 0, M.Voucher(l), null, null, withCost && J.D(l, "grossProfit") < 0);
        }

        // The label sits in the third (Party) column. Three profit cells are appended to keep the
        // total row as wide as the header.
        List<object?> total = [null, null, "Total", null, J.D(r, "total")];
        if (withCost)
        {
            total.AddRange([J.D(r, "totalCogs"), J.D(r, "totalGrossProfit"), J.D(r, "totalGrossProfitPercent")]);
        }
        // The total row is always added, even with no lines, so the count below minus one is the
        // number of voucher rows.
        table.Row(total.ToArray(), ReportRowKind.Total, 0);

        var summary = new List<ReportSummaryItem> { Money("Sales Value", J.D(r, "total")), Card("Vouchers", Fmt.Cnt(table.Count - 1)) };
        if (withCost)
        {
            summary.Add(Money("Gross Profit", J.D(r, "totalGrossProfit"), J.D(r, "totalGrossProfit") < 0 ? SummaryTone.Negative : SummaryTone.Positive));
        }
        return One(table.Done("Double-click a voucher to open it."), [.. summary]);
    }

    private static TabulatedReport StockMovementVouchers(JsonElement r)
    {
        bool inward = J.B(r, "isInward");
        // The item's measurement unit: every quantity in this report is in this same unit.
        string unit = J.S(r, "unitSymbol");

        // The title names the direction and the item.
        var table = new TB((inward ? "Inward" : "Outward") + " — " + J.S(r, "itemName"))
            .Date("Date").Text("Voucher No", w: 120).Text("Voucher Type", w: 140).Text("Party", w: 220)
            .Text("Narration", w: 200).Qty("Quantity").Rate("Rate").Amt("Amount");

        foreach (var l in J.A(r, "lines"))
        {
            table.Row([
                J.Dt(l, "voucherDate"), J.S(l, "voucherNumber"), J.S(l, "voucherTypeName"), J.S(l, "partyLedgerName"),
                J.S(l, "narration"), Fmt.Qty(J.D(l, "quantity"), unit), J.D(l, "rate"), J.D(l, "amount")
            ], ReportRowKind.Detail, 0, M.Voucher(l));
        }
        // The label sits in the party column, and the total quantity uses the same unit as the
        // lines.
        table.Total([null, null, null, "Total", null, Fmt.Qty(J.D(r, "totalQuantity"), unit), null, J.D(r, "totalAmount")]);

        string totalQty = Fmt.Qty(J.D(r, "totalQuantity"), unit);
        return One(table.Done("Double-click a voucher to open it."),
        [
            Card(inward ? "Inward Qty" : "Outward Qty", totalQty is { Length: > 0 } ? totalQty : "0"),
            Money("Value", J.D(r, "totalAmount"))
        ]);
    }

    private static TabulatedReport KeyMaterialSupplierVouchers(JsonElement r)
    {
        string unit = J.S(r, "unit");
        var table = new TB(J.S(r, "itemName") + " from " + J.S(r, "supplierName"))
            .Date("Date").Text("Voucher No", w: 120).Text("Narration", w: 280).Qty("Quantity").Rate("Rate").Amt("Amount");

        foreach (var l in J.A(r, "lines"))
        {
            table.Row([J.Dt(l, "voucherDate"), J.S(l, "voucherNumber"), J.S(l, "narration"), Fmt.Qty(J.D(l, "quantity"), unit), J.D(l, "rate"), J.D(l, "amount")],
                ReportRowKind.Detail, 0, M.Voucher(l));
        }
        // The rate cell of the total row is the server's average rate, not a sum of the rates
        // above.
        table.Total([null, null, "Total", Fmt.Qty(J.D(r, "totalQty"), unit), J.D(r, "avgRate"), J.D(r, "totalValue")]);

        return One(table.Done("Rate on the total row is the quantity-weighted average. Double-click a voucher to open it."),
        [
            Money("Purchase Value", J.D(r, "totalValue")),
            Card("Avg Rate", "₹" + Fmt.AmtZero(J.D(r, "avgRate"))),
            Card("Purchases", Fmt.Cnt(table.Count - 1))
        ]);
    }

    private static TabulatedReport RewardPointsVouchers(JsonElement r)
    {
        var table = new TB("Reward Points — " + J.S(r, "customerName")).Date("Date").Text("Voucher No", w: 120).Text("Type", w: 130).Text("Narration", w: 300).Cnt("Points");
        foreach (var l in J.A(r, "lines"))
        {
            int points = J.I(l, "points");
            // Transaction type names are spaced for reading, and rows that take points away are
            // flagged.
            table.Row([J.Dt(l, "effectiveDate"), J.S(l, "voucherNumber"), Spaced(J.S(l, "transactionType")), J.S(l, "narration"), points],
                ReportRowKind.Detail, 0, M.Voucher(l), null, null, points < 0);
        }
        table.Total([null, null, null, "Net points in period", J.I(r, "totalPointsInPeriod")]);

        // The note states the balance sum using the server's three figures as given; it does not
        // recompute them.
        return One(table.Done($"Opening balance {Fmt.Cnt(J.I(r, "openingBalance"))} + net {Fmt.Cnt(J.I(r, "totalPointsInPeriod"))} = current balance {Fmt.Cnt(J.I(r, "currentBalance"))}."),
        [
            Card("Opening Balance", Fmt.Cnt(J.I(r, "openingBalance"))),
            Card("Earned", Fmt.Cnt(J.I(r, "earnedPoints")), SummaryTone.Positive),
            Card("Redeemed", Fmt.Cnt(J.I(r, "redeemedPoints"))),
            Card("Current Balance", Fmt.Cnt(J.I(r, "currentBalance")))
        ]);
    }

    /// <summary>
    /// Puts a space wherever a lowercase letter is directly followed by an uppercase one, so
    /// "PointsEarned" becomes "Points Earned". Capitals that follow capitals or digits are left
    /// alone.
    /// </summary>
    private static string Spaced(string s) => Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ");

    /// <summary>
    /// One counter salesman per row, ranked in the order the API returns, with each row's share
    /// of the counter's sales. A blank salesman is its own row, not dropped: those are sales
    /// no one claimed.
    /// </summary>
    private static TabulatedReport CounterSalesmenPerformance(JsonElement r)
    {
        // Units per bill is shown to one decimal, for example 46 units over 12 bills gives "3.8".
        // Zero or negative bill counts give "0" rather than a division error.
        static string PerBill(decimal units, int bills) =>
            bills <= 0 ? "0" : (units / bills).ToString("0.0", Fmt.India);

        var table = new TB("Counter Salesmen Performance")
            .Text("Rank").Text("Counter Salesman", 240).Cnt("Invoices Billed").Amt("Gross Sales (₹)")
            .Pct("Share").Amt("Avg Basket (₹)").Qty("Units Sold").Text("Avg Units/Bill");

        decimal totalSales = J.D(r, "totalSalesAmount");
        int rank = 0;
        decimal totalUnits = 0;
        // Ranks follow the API's order, with no sorting here; the first row gets the "Top" label.
        foreach (var item in J.A(r, "items"))
        {
            decimal units = J.D(item, "totalQuantity");
            // Units are summed here across the rows, while the invoice and sales totals come from
            // the server.
            totalUnits += units;
            rank++;
            string medal = rank == 1 ? "#1 Top" : $"#{rank}";

            decimal salesAmount = J.D(item, "salesAmount");
            int invoices = J.I(item, "invoiceCount");
            table.Detail(medal,
                J.S(item, "salesmanName") is { Length: > 0 } salesman ? salesman : "(no salesman)",
                invoices,
                salesAmount,
                totalSales > 0 ? Math.Round(salesAmount / totalSales * 100, 1, MidpointRounding.AwayFromZero) : 0m,
                J.D(item, "avgTicketSize"),
                units,
                PerBill(units, invoices));
        }

        int grandInvoices = J.I(r, "totalInvoices");
        // After the loop, the rank variable equals the number of rows, so the label reports how
        // many salesmen were listed.
        table.Total([$"Grand Total ({rank} Counter Salesmen)", null, grandInvoices, totalSales,
            totalSales > 0 ? 100m : 0m,
            grandInvoices > 0 ? Math.Round(totalSales / grandInvoices, 2, MidpointRounding.AwayFromZero) : 0m,
            totalUnits, PerBill(totalUnits, grandInvoices)]);

        return One(table.Done(Fmt.Period(J.Dt(r, "fromDate"), J.Dt(r, "toDate"))), new ReportSummaryItem[]
        {
            Money("Counter Sales", totalSales),
            Card("Bills", grandInvoices.ToString("N0", Fmt.India)),
            Money("Average Bill", grandInvoices > 0 ? Math.Round(totalSales / grandInvoices, 2, MidpointRounding.AwayFromZero) : 0m)
        });
    }

    /// <summary>
    /// The closing stock valued under every costing method, compared with the value under the
    /// current settings.
    /// </summary>
    private static TabulatedReport StockCostingCompare(JsonElement r)
    {
        decimal current = J.D(r, "currentValue");
        var table = new TB("Stock Costing Comparison")
            .Text("Costing Method", 280).Amt("Closing Stock Value").Amt("Difference from current").Pct("Difference %");

        // Ordered by how far each method is from the current setting.
        foreach (var item in J.A(r, "methods").OrderBy(x => Math.Abs(J.D(x, "difference"))))
        {
            decimal difference = J.D(item, "difference");
            table.Row([J.S(item, "name"), J.D(item, "closingValue"), difference,
                current != 0 ? Math.Round(difference / current * 100, 2, MidpointRounding.AwayFromZero) : 0m],
                ReportRowKind.Detail, 0, null, null, null, difference < 0);
        }

        // The total row shows the current value itself rather than a sum of the method rows.
        table.Total(["Current settings", current, null, null]);

        // The date is only put into the note when the server supplies one.
        return One(table.Done(J.Dt(r, "asOfDate") is { } d
                ? $"As on {Fmt.Date(d)}. Every item valued by each method in turn."
                : "Every item valued by each method in turn."),
            [Money("Closing stock (current settings)", current)]);
    }
}

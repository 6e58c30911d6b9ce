/*
 * Turns a JSON payload into tabulated reports for five screens: salesmen overdue, dormant debtors,
 * the cash day book, loan details, and the monthly GP P&L matrix with its cross verification. Each
 * builder walks the payload's arrays in order, adds rows to one or more tables whose columns are
 * declared up front, closes each table with an optional note, and returns the tables with summary
 * cards through One or Many. Nesting is expressed by string keys: a group row gets a key and its
 * children name it as parent, so a parent row is always added before its children.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Reports;

public static partial class ReportLayouts
{
    // ------------------------------------------------------------ 9 · Salesmen over due

    private static TabulatedReport SalesmenOverdue(JsonElement r)
    {
        // Five columns. The Detail and Total calls below pass one value per column, in this order.
        var d = new TB("Salesmen Over Due").Cnt("#").Text("Salesman", 240)
            .Cnt("Overdue Bills").Amt("Overdue Amount").Text("Oldest Bill");

        // n is the running serial number and bills the running overdue bill count.
        var n = 0;
        var bills = 0;

        foreach (var x in J.A(r, "items"))
        {
            // The bill count total is summed here, while the amount total comes from the payload's
            // totalOverdue. For example, counts of 3 and 2 give a Total row count of 5.
            bills += J.I(x, "overdueBillCount");
            // Numbering starts at 1. The oldest-bill cell is maxOverdueDays as text, so 45 becomes
            // "45 days".
            d.Detail(++n, J.S(x, "salesmanName"), J.I(x, "overdueBillCount"),
                J.D(x, "overdueAmount"), $"{J.I(x, "maxOverdueDays")} days");
        }

        // The nulls leave the serial and oldest-bill cells empty on the total row.
        d.Total(null, "Total", bills, J.D(r, "totalOverdue"), null);

        // The summary card repeats totalOverdue with a warning tone.
        var head = new[] { Money("Total Overdue", J.D(r, "totalOverdue"), SummaryTone.Warning) };

        return One(d.Done(null), head);
    }

    // ------------------------------------------------------------ 10 · Bad debtors

    private static TabulatedReport BadDebtors(JsonElement r)
    {
        // Six columns. Each row array below must keep this order.
        var d = new TB("Bad Debtors").Cnt("#").Text("Customer / Debtor Ledger", 260)
            .Text("Account Group").Amt("Outstanding Balance").Date("Last Transaction Date")
            .Text("Days Dormant");

        var n = 0;

        foreach (var x in J.A(r, "lines"))
        {
            // Row is used instead of Detail so that ledger metadata from ledgerId and ledgerName
            // travels with each debtor line.
            d.Row(new object?[]
            {
                ++n, J.S(x, "ledgerName"), J.S(x, "groupName"), J.D(x, "outstandingBalance"),
                J.Dt(x, "lastTransactionDate") is { } last ? Fmt.Date(last) : "No transactions",
                J.IN(x, "daysSinceLastTransaction") is { } days ? $"{days} days" : "—"
            }, meta: M.Ledger(x, "ledgerId", "ledgerName"));
        }

        // The outstanding total comes from the payload; the serial, group and both date cells stay
        // empty.
        d.Total(null, "Total", null, J.D(r, "totalOutstanding"), null, null);

        // Takes the Total row just added off the table's count, so three debtor lines give shown =
        // 3.
        var shown = d.Count - 1;
        // The note restates the filter: the group scope, the dormancy threshold in days, the start
        // date and the as-of date.
        var note = $"Debtors under {J.S(r, "accountGroupScopeName")} with no transaction for " +
                   $"{J.I(r, "daysThreshold")} days (since {Fmt.Date(J.Dt(r, "fromDate"))}) as on {Fmt.Date(J.Dt(r, "asOfDate"))}.";

        // Counts get a neutral tone and money owed a negative one.
        var head = new[]
        {
            Card("Dormant Debtors", Fmt.Cnt(shown), SummaryTone.Neutral),
            Money("Outstanding", J.D(r, "totalOutstanding"), SummaryTone.Negative)
        };

        return One(d.Done(note), head);
    }

    // ---------------------------------------------------- 2 · Cash day book

    private static TabulatedReport CashDaybook(JsonElement r)
    {
        // Receipts and payments are two tables with identical columns: particulars, voucher count
        // and amount.
        var receipts = new TB("Receipts").Text("Particulars", 300).Cnt("Vouchers").Amt("Amount");
        var payments = new TB("Payments").Text("Particulars", 300).Cnt("Vouchers").Amt("Amount");

        // ---- receipts side ------------------------------------------------------

        receipts.Row(new object?[] { "Opening Cash", null, J.D(r, "openingCash") }, kind: ReportRowKind.Subtotal);

        // Each section call passes a heading, its payload total, the item list, the field names
        // for each item's name and amount, a ledger metadata builder and the voucher field. Only
        // total sales also passes CashSplitNote.
        SectionWithVouchers(receipts, "Total Sales Value", J.D(r, "totalSalesValue"), J.A(r, "salesParties"),
                   "partyName", "totalAmount", p => M.Ledger(p, "partyId", "partyName"), "vouchers", CashSplitNote);

        SectionWithVouchers(receipts, "Cash Receipts from Parties", J.D(r, "totalCashReceipts"), J.A(r, "receiptParties"),
                   "partyName", "amount", p => M.Ledger(p, "partyId", "partyName"), "vouchers", null);

        SectionWithVouchers(receipts, "Other Inflows (Bank Cash Withdrawal)", J.D(r, "otherCashInflows"), J.A(r, "otherInflowItems"),
                   "ledgerName", "amount", p => M.Ledger(p, "ledgerId", "ledgerName"), "vouchers", null);

        // Total Receipts is taken from the payload, not added up from the sections above.
        receipts.Total("Total Receipts", null, J.D(r, "totalReceipts"));

        // ---- payments side ------------------------------------------------------

        SectionWithVouchers(payments, "Cash Deposited to Bank", J.D(r, "cashDepositedToBank"), J.A(r, "bankDeposits"),
                   "bankName", "amount", p => M.Ledger(p, "bankLedgerId", "bankName"), "vouchers", null);

        // Non-cash sale modes, each with its vouchers beneath it. The party roll-up below is
        // used only when no modes came back and there are credit sales.
        var heads = J.A(r, "nonCashModes").ToList();

        // The mode breakdown is used when modes came back, or when credit sales are zero. So no
        // modes with zero credit sales still gives an empty 0/0 header row, while no modes with
        // credit sales of 1,500 falls to the party roll-up.
        if (heads.Count > 0 || J.D(r, "totalCreditSales") == 0m)
        {
            // The "s:" key names the header row so that each mode row can point to it as parent.
            var head = "s:Sales Not in Cash";
            // The header's voucher count is the sum of the mode counts, but its amount is
            // totalCreditSales, not the sum of the mode amounts.
            payments.Row(new object?[] { "Sales Not in Cash", heads.Sum(m => J.I(m, "voucherCount")), J.D(r, "totalCreditSales") },
                         kind: ReportRowKind.Group, key: head);

            var g = 0;
            foreach (var m in heads)
            {
                // Mode keys are numbered from 1 under the header key, e.g. "s:Sales Not in
                // Cash:1", so they stay unique within the table.
                var key = $"{head}:{++g}";
                payments.Row(new object?[] { J.S(m, "mode"), J.I(m, "voucherCount"), J.D(m, "amount") },
                             kind: ReportRowKind.Group, level: 1, key: key, parent: head);

                foreach (var x in J.A(m, "vouchers"))
                {
                    var parties = J.S(x, "particulars");

                    // Particulars are joined to the voucher number with " · " only when they are
                    // not blank. Voucher rows sit at level 2 under their mode.
                    payments.Row(new object?[] { J.S(x, "voucherNumber") + (string.IsNullOrWhiteSpace(parties) ? "" : " · " + parties), null, J.D(x, "amount") },
                                 level: 2, meta: M.Voucher(x, "voucherId"), parent: key);
                }
            }
        }
        else
        {
            // Without modes, credit sales are grouped by party, using each party's creditAmount.
            SectionWithVouchers(payments, "Sales Not in Cash", J.D(r, "totalCreditSales"), J.A(r, "creditSalesParties"),
                       "partyName", "creditAmount", p => M.Ledger(p, "partyId", "partyName"), "vouchers", null);
        }

        // The three expense and payment sections have the same shape, each keyed by ledger.
        SectionWithVouchers(payments, "Direct Expenses", J.D(r, "directExpenses"), J.A(r, "directExpenseItems"),
                   "ledgerName", "amount", p => M.Ledger(p, "ledgerId", "ledgerName"), "vouchers", null);

        SectionWithVouchers(payments, "Indirect Expenses", J.D(r, "indirectExpenses"), J.A(r, "indirectExpenseItems"),
                   "ledgerName", "amount", p => M.Ledger(p, "ledgerId", "ledgerName"), "vouchers", null);

        SectionWithVouchers(payments, "Other Cash Payments", J.D(r, "otherCashPayments"), J.A(r, "otherPaymentItems"),
                   "ledgerName", "amount", p => M.Ledger(p, "ledgerId", "ledgerName"), "vouchers", null);

        // Closing Cash is a subtotal placed after Total Payments. It is flagged when negative.
        payments.Total("Total Payments", null, J.D(r, "totalPayments"));
        payments.Row(new object?[] { "Closing Cash", null, J.D(r, "closingCash") },
                     kind: ReportRowKind.Subtotal, alert: J.D(r, "closingCash") < 0m);

        // A list is used because the denomination table may be appended to it.
        var sections = new List<ReportTable> { receipts.Done(), payments.Done() };

        // Physical cash denomination count. Its remarks line goes in the note.
        var denomination = J.O(r, "denomination");

        // The denomination table is added only when the payload holds an object there; otherwise
        // the day book has two tables.
        if (denomination.ValueKind == JsonValueKind.Object)
        {
            var count = new TB("Cash Denomination").Text("Denomination").Cnt("Nos (Count)").Amt("Amount");

            // The face values run from largest to smallest, and each row's amount is the count
            // times the face value.
            foreach (var (label, field, value) in new[]
            {
                ("₹2,000 Notes", "notes2000", 2000m), ("₹500 Notes", "notes500", 500m),
                ("₹200 Notes", "notes200", 200m), ("₹100 Notes", "notes100", 100m),
                ("₹50 Notes", "notes50", 50m), ("₹20 Notes", "notes20", 20m),
                ("₹10 Notes", "notes10", 10m), ("₹5 Notes", "notes5", 5m),
                ("₹2 Coins", "coins2", 2m), ("₹1 Coins", "coins1", 1m)
            })
            {
                var n = J.I(denomination, field);

                // Zero counts are skipped, so only denominations actually counted appear. For
                // example, seven ₹500 notes give a row of 7 and 3,500.
                if (n != 0)
                {
                    count.Detail(label, n, n * value);
                }
            }

            // Counted Cash is the payload's totalAmount, not the sum of the rows above.
            count.Total("Counted Cash", null, J.D(denomination, "totalAmount"));
            // The difference row is flagged whenever the payload says the count does not match,
            // whatever the amount.
            count.Row(new object?[] { "Difference vs Closing Cash", null, J.D(denomination, "difference") },
                      kind: ReportRowKind.Subtotal, alert: !J.B(denomination, "isMatched"));

            var remarks = J.S(denomination, "remarks");

            // Remarks become the table note only when they are not empty.
            sections.Add(count.Done(string.IsNullOrEmpty(remarks) ? null : $"Remarks: {remarks}"));
        }

        // Only Closing Cash changes tone, turning negative below zero. The others are fixed.
        var summary = new[]
        {
            Money("Opening Cash", J.D(r, "openingCash"), SummaryTone.Neutral),
            Money("Total Sales", J.D(r, "totalSalesValue"), SummaryTone.Neutral),
            Money("Cash Sales", J.D(r, "cashSales"), SummaryTone.Neutral),
            Money("Sales Not in Cash", J.D(r, "totalCreditSales"), SummaryTone.Neutral),
            Money("Total Receipts", J.D(r, "totalReceipts"), SummaryTone.Positive),
            Money("Total Payments", J.D(r, "totalPayments"), SummaryTone.Negative),
            Money("Closing Cash", J.D(r, "closingCash"),
                  J.D(r, "closingCash") < 0m ? SummaryTone.Negative : SummaryTone.Positive)
        };

        return Many(sections, summary);
    }

    // ------------------------------------------------------------ 15 · Loan details

    /// <summary>
    /// Two tables: one row per loan account, and the transactions grouped under each account.
    /// </summary>
    private static TabulatedReport LoanDetails(JsonElement r)
    {
        // The balance columns take strings that pair an amount with its debit or credit side. The
        // plain amount columns take decimals.
        var d = new TB("Loan Accounts").Text("Loan Account", 260).Text("Account Group")
            .Bal("Opening Balance").Amt("Repaid (Dr)").Amt("Borrowed (Cr)")
            .Bal("Closing Balance").Cnt("Vouchers");

        var t = new TB("Transactions").Date("Date").Text("Voucher No").Text("Voucher Type")
            .Text("Particulars / Opposite Ledger", 240).Text("Narration")
            .Amt("Repaid").Amt("Borrowed").Bal("Balance");

        // Each ledger adds one row to the accounts table, plus one group row and its transactions
        // to the transactions table.
        foreach (var l in J.A(r, "ledgers"))
        {
            // Repaid is the ledger's debit total and Borrowed its credit total.
            d.Row(new object?[]
            {
                J.S(l, "ledgerName"), J.S(l, "accountGroupName"),
                Fmt.Bal(J.D(l, "openingAmount"), J.Side(l, "openingBalanceType")),
                J.D(l, "totalDebit"), J.D(l, "totalCredit"),
                Fmt.Bal(J.D(l, "closingAmount"), J.Side(l, "closingBalanceType")),
                J.I(l, "transactionCount")
            }, meta: M.Ledger(l, "ledgerId", "ledgerName"));

            // The group key is built from ledgerId, so each ledger's transactions attach only to
            // its own group row.
            var key = $"l:{J.S(l, "ledgerId")}";

            // On the group row the ledger name fills Particulars, the opening balance goes in
            // Narration, and the period totals and closing balance fill the amount columns. The
            // date, number and type cells stay empty.
            t.Row(new object?[]
            {
                null, null, null, J.S(l, "ledgerName"),
                "Opening " + Fmt.Bal(J.D(l, "openingAmount"), J.Side(l, "openingBalanceType")),
                J.D(l, "totalDebit"), J.D(l, "totalCredit"),
                Fmt.Bal(J.D(l, "closingAmount"), J.Side(l, "closingBalanceType"))
            }, kind: ReportRowKind.Group, key: key);

            foreach (var x in J.A(l, "transactions"))
            {
                // The running balance comes from the payload, per transaction, with its own side.
                t.Row(new object?[]
                {
                    J.Dt(x, "voucherDate"), J.S(x, "voucherNumber"), J.S(x, "voucherTypeName"),
                    J.S(x, "particulars"), J.S(x, "narration"), J.D(x, "debitAmount"),
                    J.D(x, "creditAmount"), Fmt.Bal(J.D(x, "runningBalance"), J.Side(x, "runningBalanceType"))
                }, level: 1, meta: M.Voucher(x, "voucherId"), parent: key);
            }
        }

        // All totals on this row come from payload-level fields.
        d.Total("Total", null, Fmt.Bal(J.D(r, "totalOpeningBalance"), J.Side(r, "totalOpeningBalanceType")),
                J.D(r, "totalDebit"), J.D(r, "totalCredit"),
                Fmt.Bal(J.D(r, "totalClosingBalance"), J.Side(r, "totalClosingBalanceType")), null);

        t.Condensed();

        // The accounts table's note names the configured loan group scope.
        var sections = new[] { d.Done($"Loans under {J.S(r, "configuredScopeGroupName")} and its sub-groups."), t.Done() };

        // Borrowed maps to total credit and Repaid to total debit, matching the table columns.
        var summary = new[]
        {
            Card("Opening Balance", Fmt.Bal(J.D(r, "totalOpeningBalance"), J.Side(r, "totalOpeningBalanceType")), SummaryTone.Neutral),
            Money("Borrowed in period", J.D(r, "totalCredit"), SummaryTone.Neutral),
            Money("Repaid in period", J.D(r, "totalDebit"), SummaryTone.Neutral),
            Card("Net Closing Liability", Fmt.Bal(J.D(r, "totalClosingBalance"), J.Side(r, "totalClosingBalanceType")), SummaryTone.Warning),
            Card("Loan Accounts", Fmt.Cnt(J.I(r, "totalLoanAccounts")), SummaryTone.Neutral)
        };

        return Many(sections, summary);
    }

    /// <summary>
    /// Maps a section code to its display heading. An unknown code is shown as it is.
    /// </summary>
    private static string GpPlPartTitle(string section) => section switch
    {
        "FirstPart" => "First part - Trading & Gross Profit (heads 1 - 8)",
        "SecondPart" => "Second part - Expenses & Exclusive Cost (heads 9 - 11)",
        "ThirdPart" => "Third part - Group Cost (head 12)",
        "FourthPart" => "Fourth part - Net Profit (head 13)",
        "FifthPart" => "Fifth part - Repayment & Tax Paid (heads 14 - 15)",
        "SixthPart" => "Sixth part - Net Effect (13 + 10A - 14 - 15)",
        "SeventhPart" => "Seventh part - Margins (Total GP % / NP %)",
        _ => section
    };

    // ------------------------------------------------------------ 6 · GP PL matrix

    /// <summary>
    /// The monthly GP P&amp;L matrix, its cross verification against the Standard P&amp;L, and
    /// the ledgers left unmapped.
    /// </summary>
    private static TabulatedReport GpPl(JsonElement r)
    {
        // Each period's key finds its value in monthlyValues, and its label becomes a column
        // header. Every row therefore has the particulars cell, one cell per period and the total.
        var periods = J.A(r, "periods")
            .Select(p => (Key: J.S(p, "key"), Label: J.S(p, "label"))).ToList();

        var d = new TB("GP P&L Matrix").Text("Particulars", 240);

        foreach (var p in periods)
        {
            d.Amt(p.Label);
        }

        d.Amt("Total");

        // part holds the section of the previous row. A heading is written each time the section
        // changes, so a section that comes back after another one gets a second heading.
        string? part = null;
        // Counter for the "gp:N" keys, which are given only to rows that have children.
        var nextSubKey = 0;

        foreach (var line in J.A(r, "rows"))
        {
            var section = J.S(line, "section");

            if (section != part)
            {
                d.Heading(GpPlPartTitle(section));
                part = section;
            }

            var rowKey = J.S(line, "rowKey");
            // Only these three row keys are shown as percentages. Every other row shows raw
            // amounts.
            var isPercent = rowKey is "GpPercent" or "TotalGpPercent" or "NpPercent";

            var monthly = J.O(line, "monthlyValues");

            object? Cell(string key, decimal value)
                => isPercent ? (object)Fmt.Pct(value) : value;

            var values = new List<object?> { J.S(line, "rowName") };

            foreach (var p in periods)
            {
                values.Add(Cell(p.Key, J.D(monthly, p.Key)));
            }

            values.Add(Cell("TOTAL", J.D(line, "totalValue")));

            var subtotal = J.B(line, "isSubtotalOrTotal");
            var children = J.A(line, "children").ToList();
            // A parent key is made only when the row has children, keeping keys unique.
            var parent = children.Count > 0 ? $"gp:{nextSubKey++}" : null;

            // Rows with children become groups. NetProfit and NetEffect subtotals become totals,
            // and other subtotals stay subtotals. Plain rows sit at level 1. Negative subtotals
            // are flagged.
            d.Row(values.ToArray(),
                  kind: children.Count > 0 ? ReportRowKind.Group
                        : subtotal ? (rowKey is "NetProfit" or "NetEffect" ? ReportRowKind.Total : ReportRowKind.Subtotal)
                        : ReportRowKind.Detail,
                  level: subtotal || children.Count > 0 ? 0 : 1,
                  key: parent,
                  alert: subtotal && J.D(line, "totalValue") < 0m);

            // The ledgers and sub-groups behind the figure.
            string? headKey = null;

            for (var c = 0; c < children.Count; c++)
            {
                var child = children[c];
                // A child's level is clamped to at least 1, so a missing or zero level counts as
                // level 1.
                var level = System.Math.Max(1, J.I(child, "level"));
                var group = J.S(child, "kind") == "SubGroup";
                var cells = J.O(child, "monthlyValues");

                // Sub-groups are marked with "▸ ".
                var values2 = new List<object?> { (group ? "▸ " : "") + J.S(child, "name") };

                foreach (var p in periods)
                {
                    values2.Add(J.D(cells, p.Key));
                }

                values2.Add(J.D(child, "totalValue"));

                var id = J.G(child, "refId");
                // Ledger metadata is attached only to non-group children that have a refId.
                var meta = !group && id is { } g ? new ReportRowMetadata { LedgerId = g, LedgerName = J.S(child, "name") } : null;

                // A sub-group expands only when the entry right after it sits at a deeper level.
                var expandable = group && c + 1 < children.Count && J.I(children[c + 1], "level") > level;

                if (level <= 1)
                {
                    // A level-1 entry resets headKey, so deeper entries attach to the latest
                    // expandable sub-group. For example, levels 1 (sub-group), 2, 2, 1 put the two
                    // level-2 rows under "gp:0:0" and the last entry under "gp:0".
                    headKey = expandable ? $"{parent}:{c}" : null;
                    d.Row(values2.ToArray(), kind: expandable ? ReportRowKind.Group : ReportRowKind.Detail,
                          level: 1, meta: meta, key: headKey, parent: parent);
                }
                else
                {
                    // With no open sub-group, a deeper entry falls back to the matrix row itself.
                    d.Row(values2.ToArray(), level: 2, meta: meta, parent: headKey ?? parent);
                }
            }
        }

        // ---- Cross Verification --------------------------------------------------
        var v = J.O(r, "crossVerification");

        // Eight columns. The head rows leave Impact empty, and the detail rows leave Status empty.
        var verify = new TB("Cross Verification").Text("Head / Line", 240).Text("Type")
            .Amt("GP PL (₹)").Amt("Standard P&L (₹)").Amt("Variance / Difference (₹)")
            .Amt("Impact on variance (₹)").Text("Status").Text("Why it differs", 300);

        // Only expandable heads use up an index, so the "gpv:N" keys run without gaps.
        var verifyIndex = 0;

        foreach (var it in J.A(v, "items"))
        {
            var variance = J.D(it, "variance");
            var details = J.A(it, "details").ToList();

            // A head expands only where it has a variance and a breakdown to show.
            var expandable = System.Math.Abs(variance) >= 0.005m && details.Count > 0;
            // A variance below 0.005 in size counts as none. For example, 0.004 with details still
            // gives a plain row.
            var source = expandable ? $"gpv:{verifyIndex++}" : null;

            // A head is flagged whenever its status is anything other than exactly "Matched".
            verify.Row(new object?[]
            {
                J.S(it, "headName"), J.S(it, "section"),
                J.D(it, "gpPlAmount"), J.D(it, "standardPlAmount"), variance, null,
                J.S(it, "status"), J.S(it, "notes")
            }, kind: expandable ? ReportRowKind.Group : ReportRowKind.Detail,
               key: source,
               alert: J.S(it, "status") != "Matched");

            if (!expandable)
            {
                continue;
            }

            string? group = null;
            var groupIndex = 0;
            // explained adds up the impact of the top-level detail lines only.
            var explained = 0m;

            for (var i = 0; i < details.Count; i++)
            {
                var x = details[i];
                var level = J.I(x, "level");
                // Any kind other than Component or Adjustment is labelled Ledger.
                var kind = J.S(x, "kind") switch
                {
                    "Component" => "Component",
                    "Adjustment" => "Adjustment",
                    _ => "Ledger"
                };

                // The type cell joins the kind, the group name and the mapped heads with " · ",
                // leaving out the empty parts.
                var extras = string.Join(" · ", new[]
                {
                    kind, J.S(x, "groupName"),
                    J.S(x, "mappedHeads").Length > 0 ? "GP PL head: " + J.S(x, "mappedHeads") : ""
                }.Where(s => !string.IsNullOrEmpty(s)));

                var id = J.G(x, "ledgerId");
                var meta = id is { } ledger
                    ? new ReportRowMetadata { LedgerId = ledger, LedgerName = J.S(x, "name") }
                    : null;

                // Only top-level items add to the explained total.
                var row = new object?[]
                {
                    J.S(x, "name"), extras, J.D(x, "gpPlAmount"), J.D(x, "standardAmount"),
                    J.D(x, "difference"), J.D(x, "impact"), null, J.S(x, "reason")
                };

                // Top-level details become level-1 rows. A deeper detail attaches to the latest
                // top-level group, or to the head if there is none.
                if (level == 0)
                {
                    explained += J.D(x, "impact");

                    var more = i + 1 < details.Count && J.I(details[i + 1], "level") > 0;
                    group = more ? $"{source}:{groupIndex++}" : null;

                    verify.Row(row, kind: more ? ReportRowKind.Group : ReportRowKind.Detail,
                               level: 1, meta: meta, key: group, parent: source);
                }
                else
                {
                    verify.Row(row, level: 2, meta: meta, parent: group ?? source);
                }
            }

            // explained is rounded to two places before it is subtracted, and the result is
            // rounded again. Variance 100.00 with explained 99.996 leaves 0.00; with explained
            // 95.50 it leaves 4.50.
            var unexplained = System.Math.Round(variance - System.Math.Round(explained, 2, System.MidpointRounding.AwayFromZero), 2, System.MidpointRounding.AwayFromZero);

            // Each expanded head ends with a one-cell line saying whether its top-level impacts
            // account for the whole variance. The line is flagged from 0.01 upward.
            verify.Row(new object?[]
            {
                System.Math.Abs(unexplained) < 0.01m
                    ? $"Explained in full: the headline lines add up to the variance of {Fmt.AmtZero(variance)}"
                    : $"Still unexplained: {Fmt.AmtZero(unexplained)} of the {Fmt.AmtZero(variance)} variance"
            }, level: 1, parent: source,
               alert: System.Math.Abs(unexplained) >= 0.01m);
        }

        // The Gross Profit and Net Profit rows come from the payload's comparison totals.
        verify.Row(new object?[] { "Gross Profit", null, J.D(v, "gpPlGrossProfit"),
                                   J.D(v, "standardPlGrossProfit"), J.D(v, "grossProfitVariance"), null, null, null },
                   kind: ReportRowKind.Subtotal);
        verify.Row(new object?[] { "Net Profit", null, J.D(v, "gpPlNetProfit"),
                                   J.D(v, "standardPlNetProfit"), J.D(v, "netProfitVariance"), null, null, null },
                   kind: ReportRowKind.Total);
        verify.Condensed();

        // Lists ledgers that the payload reports as unmapped, each with ledger metadata attached.
        var unmapped = new TB("Unmapped Ledgers").Text("Ledger Name", 240).Text("Account Group")
            .Text("Nature").Amt("Amount");

        foreach (var u in J.A(v, "unmappedLedgers"))
        {
            unmapped.Row(new object?[]
            {
                J.S(u, "ledgerName"), J.S(u, "accountGroupName"), J.S(u, "nature"), J.D(u, "amount")
            }, meta: M.Ledger(u, "ledgerId", "ledgerName"));
        }

        // The matrix note gives the financial year and the stock basis.
        var sections = new[]
        {
            d.Done($"{J.S(r, "financialYear")} · Stock basis: {J.S(r, "stockBasisDescription")}"),
            verify.Done("Compares each GP PL head with the Standard P&L. Expand (▸) a head with a variance to see the exact ledgers and components that cause it, and why."),
            unmapped.Done()
        };

        // Net Profit Variance gets a positive tone only when it is exactly zero; any other value
        // shows a warning.
        var summary = new[]
        {
            Money("Gross Profit", J.D(v, "gpPlGrossProfit"), SummaryTone.Positive),
            Money("Net Profit", J.D(v, "gpPlNetProfit"),
                  J.D(v, "gpPlNetProfit") < 0m ? SummaryTone.Negative : SummaryTone.Positive),
            Money("Net Profit Variance", J.D(v, "netProfitVariance"),
                  J.D(v, "netProfitVariance") == 0m ? SummaryTone.Positive : SummaryTone.Warning)
        };

        return Many(sections, summary);
    }
}

/*
 * Turns JSON report payloads into tabulated report layouts. SalesTaxRegister builds one block of
 * columns per GST rate, fills rows from bills or days, keeps per-rate and overall running sums for
 * a closing total row, and attaches summary tiles. Builders maps report keys, ignoring case, to
 * builder delegates, and Aux names extra data sets for a few of those keys. The helpers are shared
 * by other builders: cash split notes, balance columns, sections with nested voucher rows,
 * recursive stock group rows, stock line sums and total rows, local time stamps, and a group
 * hierarchy index.
 */
using System.Text.Json;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// Builds a <see cref="ReportLayout"/> for each report type from its data.
/// The columns, levels and summary tiles are chosen here.
/// </summary>
public static partial class ReportLayouts
{
    /// <summary>
    /// The header, every row and the total row must all list cells in the same order: date,
    /// optional series, the identifying text columns, one block of four or five amounts for each
    /// rate, then the three totals. For example, two rates with IGST give ten rate-band columns.
    /// </summary>
    private static TabulatedReport SalesTaxRegister(JsonElement r, bool detailed)
    {
        // The rates list sets how many rate blocks there are, and each row's "cells" array is
        // matched to it by position, not by rate value.
        var rates = J.Numbers(r, "rates");
        var hasIgst = J.B(r, "hasIgst");
        var hasSeries = J.B(r, "hasSeveralSeries");
        // The detailed form reads the "bills" array and the summary form reads the "days" array at
        // the loop below, so the two forms differ in their identifying columns.
        var tb = new TB(detailed ? "Sales - Tax Register Detailed" : "Sales - Tax Register Summary").Date("Date");
        if (hasSeries)
            tb.Text("Series", 0);
        if (detailed)
            tb.Text("BillNo", 0).Text("PartyName", 200).Text("GstInNo", 140).Text("GstType", 0).Text("State", 0);
        else
            tb.Text("StartingBillNo", 0).Text("EndingBillNo", 0).Cnt("Bills", null);

        foreach (var rate in rates)
        {
            // For a rate of 18, the band heading uses RatePct(18), and the CGST and SGST headings
            // use RatePct(9), half the rate.
            var band = RatePct(rate) + "%";
            var half = RatePct(rate / 2);
            tb.Amt("Taxable Value", band).Amt("Tax Amount", band).Amt("CGST " + half + "%", band).Amt("SGST " + half + "%", band);
            if (hasIgst)
                tb.Amt("IGST " + RatePct(rate) + "%", band);
        }
        tb.Amt("Total Taxable", null).Amt("Total Tax", null).Amt("Bill Amount", null);

        // perRate must equal the number of values added per band below, four or five with IGST.
        // The sums are stored in one flat array. For example, with IGST the tax amount (k = 1) of
        // the second rate (y = 1) goes to sums[1*5+1] = sums[6].
        var perRate = hasIgst ? 5 : 4;
        var sums = new decimal[rates.Count * perRate];
        decimal totalTaxable = 0, totalTax = 0, billAmount = 0;
        var bills = 0;

        foreach (var t in J.A(r, detailed ? "bills" : "days"))
        {
            var cells = new List<object?> { J.Dt(t, "date") };
            if (hasSeries)
                cells.Add(J.S(t, "series"));
            if (detailed)
                cells.AddRange(new object?[] { J.S(t, "billNo"), J.S(t, "partyName"), J.S(t, "gstin"), J.S(t, "gstType"), J.S(t, "state") });
            else
            {
                cells.AddRange(new object?[] { J.S(t, "startingBillNo"), J.S(t, "endingBillNo"), J.I(t, "billCount") });
                // The bill count is only summed in the summary form. In the detailed form each row
                // is a single bill, so the total row leaves that column blank.
                bills += J.I(t, "billCount");
            }

            var rateCells = J.A(t, "cells").ToList();
            for (var y = 0; y < rates.Count; y++)
            {
                // When a row's cells array is shorter than the rates list, the default element is
                // read for the remaining bands, so every row still gets a full block of amount
                // cells.
                var cell = y < rateCells.Count ? rateCells[y] : default;
                var values = new List<decimal> { J.D(cell, "taxableValue"), J.D(cell, "taxAmount"), J.D(cell, "cgstAmount"), J.D(cell, "sgstAmount") };
                if (hasIgst)
                    values.Add(J.D(cell, "igstAmount"));
                for (var k = 0; k < values.Count; k++)
                    sums[y * perRate + k] += values[k];
                cells.AddRange(values.Cast<object?>());
            }

            cells.Add(J.D(t, "totalTaxable"));
            // These running totals feed only the total row. The summary tiles further down read
            // the payload-level figures instead.
            totalTaxable += J.D(t, "totalTaxable");
            cells.Add(J.D(t, "totalTax"));
            totalTax += J.D(t, "totalTax");
            cells.Add(J.D(t, "billAmount"));
            billAmount += J.D(t, "billAmount");

            // Only detailed rows link to a voucher. An empty bill number is stored as null rather
            // than as an empty string.
            ReportRowMetadata? meta = null;
            if (detailed)
            {
                var billNo = J.S(t, "billNo");
                meta = new ReportRowMetadata
                {
                    VoucherId = J.G(t, "voucherId"),
                    VoucherNumber = billNo is { Length: > 0 } ? billNo : null,
                };
            }
            tb.Row(cells.ToArray(), ReportRowKind.Detail, 0, meta);
        }

        // The total row is added only when there are rows. Its padding keeps the amounts under
        // their headings: "Total" fills the date cell, a null fills the series cell, and then come
        // either five nulls for the bill columns or two nulls followed by the bill count.
        if (tb.Count > 0)
        {
            var total = new List<object?> { "Total" };
            if (hasSeries)
                total.Add(null);
            if (detailed)
                total.AddRange(new object?[5]);
            else
                total.AddRange(new object?[] { null, null, bills });
            total.AddRange(sums.Cast<object?>());
            total.Add(totalTaxable);
            total.Add(totalTax);
            total.Add(billAmount);
            tb.Total(total.ToArray());
        }

        // A rate filter in the payload prefixes the note with that rate, for example RatePct(12)
        // followed by "% only. ".
        var only = J.DN(r, "rateFilter") is decimal filter ? RatePct(filter) + "% only. " : string.Empty;
        // With no rows, the note only says that there is nothing to show. The filter prefix and
        // the explanation of how tax is worked out appear only when rows exist.
        return One(tb.Done(tb.Count == 0
                ? "No sales bills for these filters."
                : only + "Posted Sales and POS bills. Tax is worked out the same way as GSTR-1 (item GST rate; CGST + SGST within the state, IGST outside it)."),
            new ReportSummaryItem[]
            {
                Money("Taxable Value", J.D(r, "totalTaxable"), SummaryTone.Neutral),
                Money("Total Tax", J.D(r, "totalTax"), SummaryTone.Neutral),
                Money("Bill Amount", J.D(r, "totalBillAmount"), SummaryTone.Neutral),
            });
    }

    // ----------------------------------------------------------------- use-case reports

    private static readonly Dictionary<string, Builder> Builders = new(StringComparer.OrdinalIgnoreCase)
    {
        // ---- outstanding ------------------------------------------------------------------
        ["outstanding-by-ledger"] = (r, c) => OutstandingRollup(r, true),
        ["outstanding-by-group"] = (r, c) => OutstandingRollup(r, false),
        ["receivables-ledger-balances"] = (r, c) => PartyLedgerBalances(r, c, "Sundry Debtors"),
        ["payables-ledger-balances"] = (r, c) => PartyLedgerBalances(r, c, "Sundry Creditors"),
        ["account-group-ageing"] = (r, c) => AccountGroupAgeing(r),

        // ---- ledger balances --------------------------------------------------------------
        ["ledger-movement"] = (r, c) => LedgerMovement(r),
        ["group-movement"] = (r, c) => GroupMovement(r),

        // ---- sales study ------------------------------------------------------------------
        ["sales-study-ledgerwise"] = (r, c) => SalesStudy(r, c, true),
        ["sales-study-groupwise"] = (r, c) => SalesStudy(r, c, false),

        // ---- analysis / statistics / fund flow --------------------------------------------
        ["statistics"] = (r, c) => Statistics(r),
        ["ratio-analysis"] = (r, c) => RatioAnalysis(r),
        ["cash-flow"] = (r, c) => CashFlow(r),
        ["funds-flow"] = (r, c) => FundsFlow(r),

        // ---- balance reports --------------------------------------------------------------
        ["cash-bank-summary"] = (r, c) => CashBankSummary(r),
        ["account-group-summary"] = (r, c) => AccountGroupSummary(r),
        ["group-vouchers"] = (r, c) => GroupVouchers(r),
        ["negative-ledgers"] = (r, c) => NegativeLedgers(r),
        ["overdue-receivables"] = (r, c) => OverdueBills(r, true),
        ["overdue-payables"] = (r, c) => OverdueBills(r, false),

        // ---- exceptions -------------------------------------------------------------------
        ["cancelled-vouchers"] = (r, c) => VoucherExceptions(r, "Cancelled Vouchers", "No cancelled vouchers in this period."),
        ["post-dated-vouchers"] = (r, c) => VoucherExceptions(r, "Post Dated Vouchers", "No vouchers dated after today."),

        // ---- stock analysis ---------------------------------------------------------------
        ["stock-summary"] = (r, c) => StockSummary(r),
        ["gross-profit-item-wise"] = (r, c) => ItemProfitability(r),
        ["group-profitability"] = (r, c) => GroupProfitability(r),
        ["stock-ageing"] = (r, c) => StockAgeing(r),
        ["stock-group-analysis"] = (r, c) => StockGroupMovement(r),
        ["movement-item-category-wise"] = (r, c) => ItemCategoryMovement(r),

        // ---- stock register ---------------------------------------------------------------
        ["stock-group-summary"] = (r, c) => StockRollup(r, c, false),
        ["stock-category-summary"] = (r, c) => StockRollup(r, c, true),
        ["low-stock"] = (r, c) => StockItemList(r, "Low Stock", "No item is running low."),
        ["out-of-stock"] = (r, c) => StockItemList(r, "Out of Stock", "Every stocked item has quantity on hand."),
        ["negative-stock"] = (r, c) => StockItemList(r, "Negative Stock", "No item has gone below zero."),
        ["stock-valuation-history"] = (r, c) => StockValuationHistory(r),
        ["price-lists"] = (r, c) => PriceLists(r),

        // ---- GST --------------------------------------------------------------------------
        ["gst-summary"] = (r, c) => GstSummary(r),
        ["hsn-summary"] = (r, c) => HsnSummary(r),
        ["sales-tax-register-summary"] = (r, c) => SalesTaxRegister(r, false),
        ["sales-tax-register-detailed"] = (r, c) => SalesTaxRegister(r, true),

        // ---- sales intelligence -----------------------------------------------------------
        ["high-moving-items"] = (r, c) => HighMovingItems(r),
        ["high-margin-items"] = (r, c) => HighMarginItems(r),
        ["non-moving-items"] = (r, c) => NonMovingItems(r),
        ["top-customer-list"] = (r, c) => TopPartyList(r, true),
        ["top-supplier-list"] = (r, c) => TopPartyList(r, false),
        ["top-gp-customers"] = (r, c) => TopGpCustomers(r),
        ["key-material-supplier"] = (r, c) => KeyMaterialSupplier(r),
        ["reward-points"] = (r, c) => RewardPoints(r),
        ["dealer-qty-sales-analysis"] = (r, c) => DealerQtySalesAnalysis(r),
        ["sales-order-fulfilment"] = (r, c) => SalesOrderFulfilment(r),
        ["top-customers-month-year"] = (r, c) => TopCustomersMonthYear(r),
        ["top-moving-products-month"] = (r, c) => TopMovingProducts(r),
        ["top-receivables-debtor-balances"] = (r, c) => TopReceivables(r),
        ["monthwise-business-trend"] = (r, c) => MonthwiseTrend(r),
        ["salesmen-performance"] = (r, c) => SalesmenPerformance(r),
        ["salesmen-receivable"] = (r, c) => SalesmenReceivables(r),
        ["salesmen-overdue"] = (r, c) => SalesmenOverdue(r),
        ["bad-debtor"] = (r, c) => BadDebtors(r),
        ["cash-daybook"] = (r, c) => CashDaybook(r),
        ["business-flash"] = (r, c) => BusinessFlash(r),
        ["network-stock"] = (r, c) => NetworkStock(r),
        ["network-stock-short"] = (r, c) => NetworkStock(r),
        ["loan-details"] = (r, c) => LoanDetails(r),
        ["gp-pl"] = (r, c) => GpPl(r),
        ["profit-fund-movement"] = (r, c) => ProfitFundMovement(r),
        ["executive-summary"] = (r, c) => ExecutiveSummary(r),
        ["counter-salesmen-performance"] = (r, c) => CounterSalesmenPerformance(r),
        ["stock-costing-compare"] = (r, c) => StockCostingCompare(r),
        ["quick-highlights"] = (r, c) => QuickHighlights(r),
        ["supplier-tieup-progress"] = (r, c) => SupplierTieUps(r),

        // ---- drill-detail -----------------------------------------------------------------
        ["stock-item-vouchers"] = (r, c) => StockItemVouchers(r),
        ["stock-movement-vouchers"] = (r, c) => StockMovementVouchers(r),
        ["key-material-supplier-vouchers"] = (r, c) => KeyMaterialSupplierVouchers(r),
        ["reward-points-vouchers"] = (r, c) => RewardPointsVouchers(r),

        // ---- date-parameterised reports ---------------------------------------------------
        ["cash-flow-summary"] = (r, c) => CashFlowSummary(r),
        ["funds-flow-summary"] = (r, c) => FundsFlowSummary(r),
        ["voucher-item-profitability"] = (r, c) => VoucherItemProfitability(r),
        ["daily-stock-register"] = (r, c) => DailyStockRegister(r),
        ["target-performance-dashboard"] = (r, c) => TargetPerformance(r),
        ["detailed-dashboard"] = (r, c) => DetailedDashboard(r),
        ["stock-basis"] = (r, c) => StockBasisReport(r),
    };

    /// <summary>
    /// Uses the same case-insensitive keys as Builders. It lists the names of extra data sets
    /// needed by five reports; any report key not listed here has no extra data sets.
    /// </summary>
    private static readonly Dictionary<string, string[]> Aux = new(StringComparer.OrdinalIgnoreCase)
    {
        ["receivables-ledger-balances"] = new[] { "account-groups" },
        ["payables-ledger-balances"] = new[] { "account-groups" },
        ["sales-study-groupwise"] = new[] { "account-groups" },
        ["stock-group-summary"] = new[] { "item-groups" },
        ["stock-category-summary"] = new[] { "stock-categories" },
    };

    /// <summary>
    /// Adds up the named field across every row, so an empty sequence gives zero.
    /// </summary>
    private static decimal SumYearRows(string f, IEnumerable<JsonElement> yearRows) => System.Linq.Enumerable.Sum(yearRows, x => J.D(x, f));

    /// <summary>Notes how much of a figure is cash and how much is not. Null when none of it is
    /// outside cash, so most rows carry no note at all.</summary>
    internal static string? CashSplitNote(JsonElement p)
    {
        // Any non-zero credit amount, including a negative one, produces a note. In that case the
        // cash part is written even when it is zero, because AmtZero is used for it.
        decimal a = J.D(p, "cashAmount"), b = J.D(p, "creditAmount");
        return b != 0 ? "cash ₹" + Fmt.AmtZero(a) + ", not in cash ₹" + Fmt.AmtZero(b) : null;
    }
    /// <summary>
    /// Returns six figures in Dr/Cr pairs: opening, transactions, and finally the pair read from
    /// "debit" and "credit".
    /// </summary>
    internal static decimal[] BalanceColumns(JsonElement l) => new[]
    {
        J.D(l, "openingDebit"), J.D(l, "openingCredit"),
        J.D(l, "transactionDebit"), J.D(l, "transactionCredit"),
        J.D(l, "debit"), J.D(l, "credit"),
    };
    /// <summary>
    /// Writes a level-0 group row whose count is the sum of the items' voucherCount, while the
    /// amount is the caller's total, not a sum of items. Each item with no vouchers becomes a
    /// level-1 detail row carrying the caller's metadata. Each item that has vouchers becomes a
    /// level-1 group with level-2 voucher rows under it.
    /// </summary>
    internal static void SectionWithVouchers(TB tb, string title, decimal total, IEnumerable<JsonElement> items, string nameField,
                              string amountField, Func<JsonElement, ReportRowMetadata?>? meta = null,
                              string vouchersField = "vouchers",
                              Func<JsonElement, string?>? note = null)
    {
        // The items are materialised because they are enumerated twice, once for the count sum and
        // once for the rows.
        var list = items.ToList();
        // Group keys are built from the title alone, so two sections with the same title in one
        // table would share keys.
        var group = "s:" + title;
        tb.Row(new object[] { title, list.Sum(i => J.I(i, "voucherCount")), total }, ReportRowKind.Group, 0, null, group);
        int n = 0;
        foreach (var i in list)
        {
            var vouchers = J.A(i, vouchersField).ToList();
            var name = J.S(i, nameField);
            var extra = note?.Invoke(i);
            // The optional note is joined to the name with " · " only when it is non-empty. A null
            // or empty note leaves the bare name.
            var label = name + (extra is { Length: > 0 } ? " · " + extra : string.Empty);
            if (vouchers.Count == 0)
                tb.Row(new object[] { label, J.I(i, "voucherCount"), J.D(i, amountField) }, ReportRowKind.Detail, 1, meta?.Invoke(i), null, group);
            else
            {
                // n counts only items that have vouchers. For example, the second such item under
                // the title "Sales" gets the key "s:Sales:2", and its voucher rows name it as
                // their parent.
                var sub = group + ":" + (++n);
                tb.Row(new object[] { label, J.I(i, "voucherCount"), J.D(i, amountField) }, ReportRowKind.Group, 1, null, sub, group);
                foreach (var v in vouchers)
                    tb.Row(new object?[] { J.S(v, "voucherNumber") + (J.S(v, "particulars") is { Length: >0 } m ? " · " + m : string.Empty), null, J.D(v, "amount") }, ReportRowKind.Detail, 2, M.Voucher(v, "voucherId"), null, sub);
            }
        }
    }
    /// <summary>Recursive stock-group summary - each group with its own subgroups and items underneath, drawn inward-then-outward.</summary>
    private static void StockGroupRows(JsonElement g, int level, string? parent, TB tb)
    {
        // The level is part of the key, so the same group at different depths gets different keys.
        // When the id is missing, the name is used, so a group "Paints" at level 1 gets
        // "sg:Paints:1".
        var key = "sg:" + (J.G(g, "stockGroupId")?.ToString() ?? J.S(g, "stockGroupName")) + ":" + level;
        var unit = J.S(g, "unitSymbol");
        // A group without a unit shows no quantities or rates, only values. The label says "(1
        // item)" for one item and "(n items)" otherwise.
        var hasUnit = !string.IsNullOrEmpty(unit);
        var count = J.I(g, "itemCount");

        tb.Row(new object?[] { $"{J.S(g, "stockGroupName")}  ({count} item{(count == 1 ? "" : "s")})",
                           hasUnit ? Fmt.Qty(J.D(g, "inwardQty"),  unit) : null,
                           hasUnit ? (object?)J.D(g, "inwardEffRate")  : null, J.D(g, "inwardValue"),
                           hasUnit ? Fmt.Qty(J.D(g, "outwardQty"), unit) : null,
                           hasUnit ? (object?)J.D(g, "outwardEffRate") : null, J.D(g, "outwardValue") },
                 ReportRowKind.Group, level, null, key, parent);

        // Subgroups are written before the group's own items, each one a level deeper and naming
        // this group's key as its parent.
        foreach (var sub in J.A(g, "subGroups"))
            StockGroupRows(sub, level + 1, key, tb);

        foreach (var i in J.A(g, "items"))
        {
            var u = J.S(i, "unitSymbol");
            // Items are always formatted with their own unit symbol and sit one level below their
            // group.
            tb.Row(new object?[] { J.S(i, "itemName"), Fmt.Qty(J.D(i, "inwardQty"), u), J.D(i, "inwardEffRate"), J.D(i, "inwardValue"),
                                Fmt.Qty(J.D(i, "outwardQty"), u), J.D(i, "outwardEffRate"), J.D(i, "outwardValue") },
                     ReportRowKind.Detail, level + 1, M.Item(i, "stockItemId", "itemName"), null, key);
        }
    }
    /// <summary>
    /// A rate appears only when the quantity is positive. A zero or negative quantity leaves the
    /// cell blank.
    /// </summary>
    internal static object? RateIfMoved(decimal qty, decimal rate) => qty > 0 ? (object?)rate : null;
    /// <summary>A quantity formatted only when the whole column shares one unit; otherwise null, so the
    /// cell stays blank rather than summing kilograms into a dimensionless number.</summary>
    private static string? UniformQty(string name, JsonElement line, bool sameUnit, string unit) => sameUnit ? Fmt.Qty(J.D(line, name), unit) : null;
    /// <summary>
    /// Keeps eight running sums as quantity/value pairs for opening, inward, outward and closing,
    /// plus the set of unit symbols seen. An empty input gives all zeros and an empty set.
    /// </summary>
    internal static (decimal[] Sums, HashSet<string> Units) SumStockLines(IEnumerable<JsonElement> ls)
    {
        var s = new decimal[8];
        var u = new HashSet<string>();
        foreach (var l in ls)
        {
            s[0] += J.D(l, "openingQty");    s[1] += J.D(l, "openingValue");
            s[2] += J.D(l, "inwardQty");     s[3] += J.D(l, "inwardValue");
            s[4] += J.D(l, "outwardQty");    s[5] += J.D(l, "outwardValue");
            s[6] += J.D(l, "closingQty");    s[7] += J.D(l, "closingValue");
            u.Add(J.S(l, "unitSymbol"));
        }
        return (s, u);
    }
    internal static object?[] StockTotalRow(string name, decimal[] v, HashSet<string> units)
    {
        // More than one unit blanks every quantity and sets every rate to 0m, while values are
        // still shown. An empty unit set counts as not mixed, with a null unit. Opening and
        // closing quantities are formatted with the unit, while inward and outward quantities are
        // formatted without one.
        var mixed = units.Count > 1;
        var unit = units.FirstOrDefault();
        return new object?[] { name,
            mixed ? string.Empty : Fmt.Qty(v[0], unit), mixed ? 0m : RateOf(v[1], v[0]), v[1],
            mixed ? string.Empty : Fmt.Qty(v[2]), mixed ? 0m : RateOf(v[3], v[2]), v[3],
            mixed ? string.Empty : Fmt.Qty(v[4]), mixed ? 0m : RateOf(v[5], v[4]), v[5],
            mixed ? string.Empty : Fmt.Qty(v[6], unit), mixed ? 0m : RateOf(v[7], v[6]), v[7] };
    }
    /// <summary>
    /// AssumeUniversal reads a stamp without an offset as UTC, and AdjustToUniversal converts one
    /// with an offset to UTC. SpecifyKind then marks the result as UTC so that ToLocalTime shifts
    /// it. Output uses invariant month names in 24-hour time, and text that cannot be parsed gives
    /// "-".
    /// </summary>
    internal static string LocalStamp(string iso)
    {
        // The stamp is in UTC, so it is read as UTC and shown in local time.
        return DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                                 System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime().ToString("dd-MMM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "-";
    }

    /// <summary>
    /// The group hierarchy: a name and the parent's id for each group, with the children of each parent.
    /// </summary>
    private sealed partial class GroupIndex
    {
        /// <summary>
        /// True when the source array held no element with an id.
        /// </summary>
        public bool IsEmpty => _g.Count == 0;
        public IEnumerable<Guid> AllIds => _g.Keys;

        /// <summary>
        /// The first pass keeps one entry per id. A later element with the same id overwrites the
        /// earlier one, and elements without an id are dropped. The second pass links a child only
        /// to a parent that is in the index, so a group whose parent is missing has no parent here
        /// and acts as a root.
        /// </summary>
        public static GroupIndex From(JsonElement arr, string parentField = "parentGroupId")
        {
            var g = new GroupIndex();
            foreach (var n in J.Items(arr))
                if (J.G(n, "id") is { } id)
                    g._g[id] = (J.S(n, "name"), J.G(n, parentField));
            foreach (var (id, info) in g._g)
                if (info.Parent is Guid p)
                {
                    if (!g._g.ContainsKey(p)) continue;
                    if (!g._children.TryGetValue(p, out var kids)) g._children[p] = kids = new();
                    kids.Add(id);
                }
            return g;
        }

        /// <summary>
        /// An id the index does not hold is named "(Ungrouped)" instead of throwing.
        /// </summary>
        public string Name(Guid id) => _g.TryGetValue(id, out var g) ? g.Name : "(Ungrouped)";

        /// <summary>The parent, or null when it is not a group the index knows.</summary>
        public Guid? Parent(Guid id) =>
            _g.TryGetValue(id, out var g) && g.Parent is Guid p && _g.ContainsKey(p) ? p : null;

        /// <summary>
        /// A leaf or an unknown id gives an empty list. Children appear in the order the first pass
        /// stored them.
        /// </summary>
        public IReadOnlyList<Guid> Children(Guid id) => _children.TryGetValue(id, out var c) ? c : Array.Empty<Guid>();
    }
}

/*
 * Turns a server-returned JSON element into two tabulated report layouts: a Daily Stock Register
 * and a Target Performance Analysis. The stock register first derives one date key per entry of
 * the "columns" array. A local section builder then runs twice over those keys, once for raw
 * materials and once for finished stock. Each section fills its date cells through DateValue's
 * prefix lookup, and both tables are returned together with summary cards. The performance report
 * reads the "summary" and "gpNpAnalysis" objects once and builds five tables in a fixed order. It
 * recomputes totals and ratios locally, flags rows that fall below 100 percent, and finishes with
 * tone-coded summary cards.
 */
using System.Globalization;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// The two day-by-day grid screens — Daily Stock Register and Target Performance Analysis —
/// generated from the server-returned <see cref="JsonElement"/>.
/// </summary>
public static partial class ReportLayouts
{
    /// <summary>
    /// The values are lowercase hyphenated identifiers, and no two constants share a value, so any
    /// string comparison on them picks out exactly one.
    /// </summary>
    public const string DailyStockRegisterKey = "daily-stock-register";
    public const string TargetPerformanceKey = "target-performance-dashboard";
    public const string DetailedDashboardKey = "detailed-dashboard";
    public const string StockBasisKey = "stock-basis";
    public const string AuxAccountGroups = "account-groups";
    public const string AuxItemGroups = "item-groups";
    public const string AuxStockCategories = "stock-categories";
    public const string StockItemVouchersKey = "stock-item-vouchers";
    public const string StockMovementVouchersKey = "stock-movement-vouchers";
    public const string KeyMaterialSupplierVouchersKey = "key-material-supplier-vouchers";
    public const string RewardPointsVouchersKey = "reward-points-vouchers";
    public const string CashFlowSummaryKey = "cash-flow-summary";
    public const string FundsFlowSummaryKey = "funds-flow-summary";
    public const string VoucherItemProfitabilityKey = "voucher-item-profitability";
    public const string BusinessFlashKey = "business-flash";
    public const string NetworkStockKey = "network-stock";
    public const string NetworkStockShortKey = "network-stock-short";
    public const string SalesTaxRegisterSummaryKey = "sales-tax-register-summary";
    public const string SalesTaxRegisterDetailedKey = "sales-tax-register-detailed";

    /// <summary>
    /// Daily Stock Register: two <see cref="ReportTable"/> sections (Raw Materials,
    /// Finished Stock), one Qty column per selected date.
    /// </summary>
    private static TabulatedReport DailyStockRegister(JsonElement r)
    {
        // Column key for a date is its first 10 chars (yyyy-MM-dd), not the full ISO datetime.
        var columns = J.A(r, "columns")
            .Select(static c => (key: c.S("date") is { Length: >= 10 } iso ? iso[..10] : c.S("date"),
                                  label: c.S("dateFormatted")))
            .Where(static c => c.key.Length > 0)
            .ToList();

        // Captures both the date keys and the JSON root, so each call lays out the same date
        // columns. The column order is item, Group, one Qty per date, then Current Stock, and
        // every data row and the total row must supply cells in that same order.
        ReportTable Section(string title, string rowsProp, string totalsProp, string firstHeader, string totalLabel)
        {
            var tb = new TB(title).Text(firstHeader, 240).Text("Group", 160);
            foreach (var c in columns)
            {
                // A key in yyyy-MM-dd form is shown as a two-digit day and a short month name, so
                // day 5 of March appears as "05 Mar". A key that does not parse falls back to the
                // server's formatted label, or to the key itself when that label is empty.
                var display = DateTime.TryParseExact(c.key, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                                     DateTimeStyles.None, out var dt)
                    ? dt.ToString("dd MMM", CultureInfo.InvariantCulture)
                    : (string.IsNullOrEmpty(c.label) ? c.key : c.label);
                tb.Qty(display);
            }
            // Added after the date columns to match the final cell appended to each row below.
            tb.Qty("Current Stock");

            var rows = J.A(r, rowsProp).ToList();
            // Rows are grouped visually by sorting on group name and then item name. The unsorted
            // list is kept for the count and the Current Stock total.
            foreach (var item in rows.OrderBy(static x => x.S("groupName")).ThenBy(static x => x.S("itemName")))
            {
                var byDate = item.O("stockByDate");
                // Favourite items get a star prefix, which the footer note explains, and an empty
                // group name is shown as "-".
                var cells = new List<object?>
                {
                    (item.B("isFavourite") ? "★ " : "") + item.S("itemName"),
                    item.S("groupName") is { Length: > 0 } g ? g : "-"
                };
                // A date with no matching entry in stockByDate yields 0 rather than a blank cell.
                cells.AddRange(columns.Select(c => (object?)DateValue(byDate, c.key)));
                cells.Add(item.D("currentStock"));

                tb.Row(cells.ToArray(), meta: M.Item(item, "stockItemId", "itemName"));
            }

            // Per-date totals come from the server's totals object, but the Current Stock total is
            // summed locally from the rows. The Group cell is null in the total row.
            var totals = r.O(totalsProp);
            var totalCells = new List<object?> { totalLabel, null };
            totalCells.AddRange(columns.Select(c => (object?)DateValue(totals, c.key)));
            totalCells.Add(rows.Sum(static x => x.D("currentStock")));
            tb.Row(totalCells.ToArray(), ReportRowKind.Total);

            // The footer either explains why the section is empty, using the lower-cased title, or
            // explains the star and the double-click action.
            return tb.Done(rows.Count == 0
                ? "No " + title.ToLowerInvariant() + " items have daily stock entered for this period."
                : "★ marks favourite (key) items. Double-click an item for its Stock Query.");
        }

        var raw = Section("Raw Materials", "rawMaterials", "rawMaterialDailyTotals", "Raw Material", "RAW MATERIAL TOTAL");
        var fin = Section("Finished Stock", "finishedStock", "finishedStockDailyTotals", "Finished Item", "FINISHED GOODS TOTAL");

        // The item counts re-read the JSON arrays rather than the built tables, so they agree with
        // the section row counts.
        var summary = new[]
        {
            Card("Days", Fmt.Cnt(columns.Count)),
            Card("Raw Material Items", Fmt.Cnt(J.A(r, "rawMaterials").Count())),
            Card("Finished Items", Fmt.Cnt(J.A(r, "finishedStock").Count()))
        };

        return Many(new[] { raw, fin }, summary);
    }

    /// <summary>
    /// Reads the decimal value for a given ISO date out of a dictionary whose keys
    /// start with that date.
    /// </summary>
    private static decimal DateValue(JsonElement dict, string isoDate)
    {
        // A missing or non-object value, for example when the server omits a totals object, reads
        // as 0 for every date.
        if (dict.ValueKind != JsonValueKind.Object)
        {
            return 0m;
        }

        // A linear scan that returns the first property whose name starts with the date key. This
        // lets a full timestamp key match a 10-character date column. Non-numeric values are
        // skipped and the scan goes on. An empty key would match every property, which is why
        // empty keys are filtered out of the columns.
        foreach (var p in dict.EnumerateObject())
        {
            if (p.Name.StartsWith(isoDate, StringComparison.Ordinal) && p.Value.ValueKind == JsonValueKind.Number)
            {
                return p.Value.GetDecimal();
            }
        }

        return 0m;
    }

    #region Target Performance Analysis

    /// <summary>
    /// Target Performance Analysis / GP-NP Analysis: a Performance Summary table
    /// (plus Gross Profit / Net Profit rows, flagged when behind target),
    /// three plain tables (Sales Analysis, Production Analysis, GP/NP Analysis) and a Yearly Trend
    /// section, rendered from the server-returned JSON.
    /// </summary>
    private static TabulatedReport TargetPerformance(JsonElement r)
    {
        // Both objects are read once and feed several tables: the Performance Summary, the GP/NP
        // table and the summary cards.
        var summary = r.O("summary");
        var gp = r.O("gpNpAnalysis");

        // Returns null instead of dividing by zero when the target is 0. For example, a projection
        // of 450 against a target of 600 gives 75.00, rounded half away from zero to two places.
        decimal? Ratio(decimal projected, decimal target)
            => target == 0 ? null : Math.Round(projected / target * 100, 2, MidpointRounding.AwayFromZero);

        var tables = new List<ReportTable>();

        // --- Performance Summary --------------------------------------------------------
        var perf = new TB("Performance Summary")
            .Text("Category", 200)
            .Amt("Monthly Target")
            .Amt("Target Till Date")
            .Amt("Achieved")
            .Amt("Expected Month End")
            .Pct("Performance %");
        // The quantity row formats its amounts through Fmt.Qty because the columns are declared as
        // amounts. Its Performance % comes straight from the server rather than from Ratio.
        perf.Row(["Sales Qty Wise", Fmt.Qty(summary.D("monthlyTargetQty")), Fmt.Qty(summary.D("targetQtyTillDate")), Fmt.Qty(summary.D("achievedQtyTillDate")), Fmt.Qty(summary.D("expectedMonthEndQty")), summary.D("qtyPerformanceRatioPercent")],
                 alert: summary.D("qtyPerformanceRatioPercent") < 100);
        // The value row passes raw decimals, and it is flagged when the server ratio is below 100.
        perf.Row(["Sales Value Wise", summary.D("monthlyTargetValue"), summary.D("targetValueTillDate"), summary.D("achievedValueTillDate"), summary.D("expectedMonthEndValue"), summary.D("valuePerformanceRatioPercent")],
                 alert: summary.D("valuePerformanceRatioPercent") < 100);

        // The Gross Profit and Net Profit rows are added only when the analysis object carries a
        // gross profit target. Otherwise the summary table keeps just the two sales rows.
        if (gp.Has("targetGrossProfit"))
        {
            var gpTarget = gp.D("targetGrossProfit");
            var gpProjected = gp.D("projectedMonthEndGrossProfit");
            var gpRatio = Ratio(gpProjected, gpTarget);
            // No till-date target exists for gross profit, so that cell is null. A null ratio from
            // a zero target never matches "is < 100", so no alert is raised.
            perf.Row(["Gross Profit", gpTarget, null, gp.D("actualGrossProfitTillDate"), gpProjected, gpRatio],
                     alert: gpRatio is < 100);

            var npTarget = gp.D("expectedNetProfit");
            var npProjectedMonthEnd = gp.D("projectedMonthEndNetProfit");
            // The ratio is computed only for a positive net profit target. With a zero or negative
            // target the ratio is null, and only a negative projection can still flag the row.
            var npRatio = npTarget > 0 ? Ratio(npProjectedMonthEnd, npTarget) : null;
            // The till-date profit target is read from the summary object, unlike the other cells
            // in this row.
            perf.Row(["Net Profit", npTarget, summary.DN("targetPlTillDate"),
                      gp.D("actualNetProfitTillDate"), npProjectedMonthEnd, npRatio],
                     alert: npProjectedMonthEnd < 0 || npRatio is < 100);
        }

        // The footer reports the day position within the month, adding the stock group only when a
        // name is present.
        tables.Add(perf.Done(
            $"Day {r.I("daysElapsed")} of {r.I("totalDaysInMonth")} · {r.I("remainingDays")} days remaining"
            + (r.S("selectedStockGroupName") is { Length: > 0 } sg ? " · Stock group: " + sg : string.Empty)));

        // --- Sales Analysis -------------------------------------------------------------
        var sales = new TB("Sales Analysis")
            .Text("Item Category", 220)
            .Qty("Month Target Qty")
            .Qty("Last Year Qty")
            .Qty("Last Month Qty")
            .Qty("Req Sale Avg/Day")
            .Qty("Sale Qty Till Date")
            .Rate("Avg Rate")
            .Amt("Sale Value w/o Tax")
            .Qty("Expected Qty/Month")
            .Qty("Present Sale Avg")
            .Qty("Req Daily Qty")
            .Pct("Performance");
        var salesRows = J.A(r, "salesAnalysis").ToList();
        // Server rows are shown in the order received, and each row is flagged when its
        // performance is under 100.
        foreach (var row in salesRows)
        {
            // Rows that carry a stock item id get row metadata for that item.
            sales.Row([row.S("itemCategoryName"), row.D("monthTargetQty"), row.D("lastYearQty"), row.D("lastMonthQty"),
                       row.D("reqSaleAvgPerDay"), row.D("saleQtyTillDate"), row.D("avgRate"), row.D("saleValueWithoutTax"),
                       row.D("expectedQtyPerMonth"), row.D("presentSaleQtyAvg"), row.D("reqDailyQtySalePerDay"), row.D("performancePercent")],
                meta: row.G("stockItemId") is { } saleItemId
                    ? new ReportRowMetadata { StockItemId = saleItemId, StockItemName = row.S("itemCategoryName") }
                    : null,
                alert: row.D("performancePercent") < 100);
        }
        if (salesRows.Count > 0)
        {
            // Every quantity and value column is summed, but the Avg Rate total is left null.
            // Performance is recomputed as expected over target, so 900 expected against 1200
            // targeted gives 75.00. A zero target gives 0 here, not null as Ratio would.
            var tMonth = salesRows.Sum(static row => row.D("monthTargetQty"));
            var tExpected = salesRows.Sum(static row => row.D("expectedQtyPerMonth"));
            sales.Total(["Total", tMonth, salesRows.Sum(static row => row.D("lastYearQty")), salesRows.Sum(static row => row.D("lastMonthQty")),
                         salesRows.Sum(static row => row.D("reqSaleAvgPerDay")), salesRows.Sum(static row => row.D("saleQtyTillDate")),
                         null, salesRows.Sum(static row => row.D("saleValueWithoutTax")), tExpected,
                         salesRows.Sum(static row => row.D("presentSaleQtyAvg")), salesRows.Sum(static row => row.D("reqDailyQtySalePerDay")),
                         tMonth == 0 ? 0 : Math.Round(tExpected / tMonth * 100, 2, MidpointRounding.AwayFromZero)]);
        }
        // The note appears only when no sales rows came back.
        tables.Add(sales.Done(salesRows.Count == 0 ? "No sales targets are set for this month (Manufacture > Monthly Target Setup)." : null));

        // --- Production Analysis --------------------------------------------------------
        var prod = new TB("Production Analysis")
            .Text("Item Category", 220)
            .Qty("Month Target Qty")
            .Qty("Last Year Qty")
            .Qty("Last Month Qty")
            .Qty("Req Prod/Day")
            .Qty("Prod Till Date")
            .Qty("Fin Stock Qty")
            .Amt("Fin Stock Value")
            .Qty("Exp Prod/Month")
            .Qty("Present Daily Avg")
            .Qty("Req Avg for Target")
            .Pct("Performance");
        var prodRows = J.A(r, "productionAnalysis").ToList();
        foreach (var row in prodRows)
        {
            // This mirrors the sales loop: the row carries item metadata only when a stock item id
            // is present, and it is flagged below 100 percent.
            prod.Row([row.S("itemCategoryName"), row.D("monthTargetQty"), row.D("lastYearQty"), row.D("lastMonthQty"),
                      row.D("reqPerDayProduction"), row.D("productionTillDate"), row.D("finishedStockQty"), row.D("finishedStockValue"),
                      row.D("expectedProdForMonth"), row.D("presentDailyAvg"), row.D("reqAvgForTarget"), row.D("performancePercent")],
                meta: row.G("stockItemId") is { } prodItemId
                    ? new ReportRowMetadata { StockItemId = prodItemId, StockItemName = row.S("itemCategoryName") }
                    : null,
                alert: row.D("performancePercent") < 100);
        }
        if (prodRows.Count > 0)
        {
            // The performance total is recomputed the same way as for sales: expected production
            // over the month target, with 0 when the target is 0.
            var pMonth = prodRows.Sum(static row => row.D("monthTargetQty"));
            var pExpected = prodRows.Sum(static row => row.D("expectedProdForMonth"));
            prod.Total(["Total", pMonth, prodRows.Sum(static row => row.D("lastYearQty")), prodRows.Sum(static row => row.D("lastMonthQty")),
                        prodRows.Sum(static row => row.D("reqPerDayProduction")), prodRows.Sum(static row => row.D("productionTillDate")),
                        prodRows.Sum(static row => row.D("finishedStockQty")), prodRows.Sum(static row => row.D("finishedStockValue")),
                        pExpected, prodRows.Sum(static row => row.D("presentDailyAvg")), prodRows.Sum(static row => row.D("reqAvgForTarget")),
                        pMonth == 0 ? 0 : Math.Round(pExpected / pMonth * 100, 2, MidpointRounding.AwayFromZero)]);
        }
        tables.Add(prod.Done(prodRows.Count == 0 ? "No production targets are set for this month." : null));

        // --- GP / NP Analysis -----------------------------------------------------------
        var gpTable = new TB("GP / NP Analysis").Text("Particulars", 240).Amt("Target (Month)").Amt("Actual Till Date").Amt("Projected Month End");
        // Target sales value comes from the summary object while the actual and projected values
        // come from the profit analysis, so the two sources must describe the same month.
        gpTable.Row(["Sales Value", summary.D("monthlyTargetValue"), gp.D("actualSalesValueTillDate"), gp.D("projectedMonthEndSalesValue")]);
        gpTable.Row(["Gross Profit", gp.D("targetGrossProfit"), gp.D("actualGrossProfitTillDate"), gp.D("projectedMonthEndGrossProfit")], ReportRowKind.Subtotal);
        // The expense rows sit one level under the Gross Profit subtotal. Their actual value may
        // be absent, which the footer calls "not entered yet", and they have no projection.
        gpTable.Row(["Labour Cost", gp.D("expectedLabourCost"), gp.DN("actualLabourCost"), null], level: 1);
        gpTable.Row(["Electricity / Power", gp.D("expectedElectricityCost"), gp.DN("actualElectricityCost"), null], level: 1);
        gpTable.Row(["Other Expenses", gp.D("expectedOtherExpenses"), gp.DN("actualOtherExpenses"), null], level: 1);
        gpTable.Row(["Group Expenses", gp.D("expectedGroupExpenses"), gp.DN("actualGroupExpenses"), null], level: 1);
        gpTable.Row(["Total Expenses", gp.D("totalExpectedExpenses"), gp.D("totalActualExpensesTillDate"), gp.D("projectedMonthEndExpenses")], ReportRowKind.Subtotal);
        // The closing row is flagged when projected net profit is negative.
        gpTable.Row(["Net Profit", gp.D("expectedNetProfit"), gp.D("actualNetProfitTillDate"), gp.D("projectedMonthEndNetProfit")],
                    ReportRowKind.Total, alert: gp.D("projectedMonthEndNetProfit") < 0);
        tables.Add(gpTable.Done("Actual expenses are entered on the Monthly Target Setup screen; blank means not entered yet."));

        // --- Yearly Trend ---------------------------------------------------------------
        var trend = new TB("Yearly Trend")
            .Text("Month", 120)
            .Qty("Last Year Qty")
            .Qty("Target Qty")
            .Amt("Target Value")
            .Qty("Achv Sales")
            .Amt("Achv Value")
            .Pct("Qty %")
            .Pct("Value %")
            .Qty("Production Qty")
            .Amt("Electricity Bill")
            .Rate("Elect Cost/Unit");
        var yrRows = J.A(r, "yearlyAnalysis").ToList();
        foreach (var row in yrRows)
        {
            trend.Row([row.S("monthLabel"), row.D("lastYearQty"), row.D("targetQty"), row.D("targetValue"),
                       row.D("achievedSalesQty"), row.D("achievedValue"), row.D("qtyPercent"), row.D("valuePercent"),
                       row.D("productionQty"), row.D("utilityBill"), row.D("electCostPerUnit")]);
        }
        if (yrRows.Count > 0)
        {
            // A local summing helper over the yearly rows, used for every column of the total row.
            decimal Sum(string p) => yrRows.Sum(row => row.D(p));
            var tQty = Sum("targetQty");
            var tVal = Sum("targetValue");
            var pQty = Sum("productionQty");
            var utility = Sum("utilityBill");
            // The total percentages are recomputed from the summed figures, not by summing the
            // monthly percentages. The cost per unit is total utility over total production, so
            // 12000 over 4000 gives 3.00. Any zero denominator yields 0.
            trend.Total(["Total", Sum("lastYearQty"), tQty, tVal, Sum("achievedSalesQty"), Sum("achievedValue"),
                         tQty == 0 ? 0 : Math.Round(Sum("achievedSalesQty") / tQty * 100, 2, MidpointRounding.AwayFromZero),
                         tVal == 0 ? 0 : Math.Round(Sum("achievedValue") / tVal * 100, 2, MidpointRounding.AwayFromZero),
                         pQty, utility, pQty == 0 ? 0 : Math.Round(utility / pQty, 2, MidpointRounding.AwayFromZero)]);
        }
        // The footer names the electricity ledger only when the server supplies one.
        tables.Add(trend.Done(r.S("linkedElectricityLedgerName") is { Length: > 0 } led ? "Electricity bill taken from ledger: " + led : null));

        // Performance cards turn Good at 100 or more and Warn below it. The net profit card is
        // Good at 0 or more and Bad when negative.
        var npProjected = gp.D("projectedMonthEndNetProfit");
        return Many(tables,
        [
            Card("Sales Qty Performance", Fmt.Pct(summary.D("qtyPerformanceRatioPercent")), summary.D("qtyPerformanceRatioPercent") >= 100 ? SummaryTone.Good : SummaryTone.Warn),
            Card("Sales Value Performance", Fmt.Pct(summary.D("valuePerformanceRatioPercent")), summary.D("valuePerformanceRatioPercent") >= 100 ? SummaryTone.Good : SummaryTone.Warn),
            Money("Achieved Sales Value", summary.D("achievedValueTillDate")),
            Money("Projected Month-End NP", npProjected, npProjected >= 0 ? SummaryTone.Good : SummaryTone.Bad),
            Card("Days Left", $"{r.I("remainingDays")} of {r.I("totalDaysInMonth")}")
        ]);
    }

    #endregion
}

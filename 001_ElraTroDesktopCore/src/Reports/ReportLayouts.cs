/*
 * Builds desktop tabulated reports from JSON report payloads. Each private builder takes the root
 * JsonElement, declares a table's columns through a TB chain, adds one row per element of a
 * payload array, and usually adds a total row. It then wraps the finished tables and summary cards
 * with One or Many. Row and total cell arrays line up with the declared columns in order, which is
 * why totals carry null placeholders. Some builders keep running sums while they loop, and others
 * read totals from payload properties. Grouped reports tie detail rows to a group row through
 * string keys built per item or per rank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Reports;

public static partial class ReportLayouts
{
    // ───────────────────── Detailed dashboard ──────────────────

    /// <summary>Top customers / suppliers, top moving products, top receivables and payables, recent vouchers, monthly sales-vs-purchase — one per table plus the KPI strip.</summary>
    private static TabulatedReport DetailedDashboard(JsonElement r)
    {
        // The kpis object is read only for the summary cards at the end of the method.
        var k = J.O(r, "kpis");
        var tables = new List<ReportTable>();
        var exec = J.O(r, "executiveSummary");
        // Executive summary tables go first in the list, but only when the payload carries that
        // object. Otherwise the list starts with the party tables.
        if (exec.ValueKind == JsonValueKind.Object) tables.AddRange(ExecutiveSummary(exec).Tables);

        // This local function closes over r, so each call reads a different array of the same
        // payload. The counter n is declared inside it, so numbering restarts at 1 for every party
        // table.
        ReportTable Parties(string title, string prop, string nameHeader, string amountHeader)
        {
            var t = new TB(title).Cnt("#").Text(nameHeader, 280).Amt(amountHeader).Cnt("Vouchers");
            var n = 0;
            foreach (var p in J.A(r, prop))
                t.Row([++n, J.S(p, "name"), J.D(p, "amount"), J.I(p, "count")],
                    meta: M.Ledger(p, "ledgerId", "name"));
            return t.Done();
        }

        // Tables are appended in this order, and Many receives the list in this order.
        tables.Add(Parties("Top Customers (This Month)", "topCustomersMonth", "Customer", "Sales"));
        tables.Add(Parties("Top Customers (This Financial Year)", "topCustomersFinYear", "Customer", "Sales"));
        tables.Add(Parties("Top Suppliers (This Month)", "topSuppliersMonth", "Supplier", "Purchase"));
        tables.Add(Parties("Top Receivables", "topReceivables", "Customer", "Outstanding"));
        tables.Add(Parties("Top Payables", "topPayables", "Supplier", "Outstanding"));

        // Seven columns are declared here, and each row below passes seven cells in the same
        // order.
        var mov = new TB("Top Moving Products").Cnt("#").Text("Item", 260).Text("Unit", 70).Qty("Qty Sold").Amt("Sales Value")
            .Pct("Qty Share %").Pct("Value Share %");
        var mn = 0;
        foreach (var p in J.A(r, "topMovingProducts"))
            mov.Row([++mn, J.S(p, "itemName"), J.S(p, "unitSymbol"), J.D(p, "quantitySold"),
                     J.D(p, "salesValue"), J.D(p, "qtyOccupancyPercent"), J.D(p, "valueOccupancyPercent")],
                meta: M.Item(p, "stockItemId"));
        tables.Add(mov.Done());

        // Recent vouchers get no running number and no total row.
        var rv = new TB("Recent Vouchers").Date("Date").Text("Voucher No", 120).Text("Type", 140).Text("Party", 260).Amt("Amount");
        foreach (var p in J.A(r, "recentVouchers"))
            rv.Row([J.Dt(p, "voucherDate"), J.S(p, "voucherNumber"), J.S(p, "voucherTypeName"),
                    J.S(p, "partyName"), J.D(p, "amount")], meta: M.Voucher(p));
        tables.Add(rv.Done());

        var tr = new TB("Monthly Sales vs Purchase").Text("Month", 140).Amt("Sales").Amt("Purchase").Amt("Difference");
        // The array is materialised because it is enumerated several times: by the loop, by the
        // Count check and by two Sum calls.
        var monthly = J.A(r, "monthlySalesVsPurchaseTrend").ToList();
        foreach (var p in monthly)
            tr.Row([J.S(p, "monthLabel"), J.D(p, "salesAmount"), J.D(p, "purchaseAmount"),
                    J.D(p, "salesAmount") - J.D(p, "purchaseAmount")]);
        // An empty trend gives a table with no rows and no total row.
        if (monthly.Count > 0)
        {
            // The totals are summed from the same month figures the rows show, so the total
            // difference matches the rows. For example, sales of 500 and 300 against purchases of
            // 200 and 400 give 800, 600 and a difference of 200.
            var sa = monthly.Sum(p => J.D(p, "salesAmount"));
            var pu = monthly.Sum(p => J.D(p, "purchaseAmount"));
            tr.Total("Total", sa, pu, sa - pu);
        }
        tables.Add(tr.Done());

        // Only the Net Working Capital card changes tone. It is Negative below zero, and zero
        // stays Neutral.
        return Many(tables,
            Money("Today's Sales", J.D(k, "todaySales")),
            Money("This Month Sales", J.D(k, "thisMonthSales")),
            Money("This FY Sales", J.D(k, "thisFinYearSales")),
            Money("Cash Balance", J.D(k, "cashBalance")),
            Money("Bank Balance", J.D(k, "bankBalance")),
            Money("Receivables", J.D(k, "totalReceivables")),
            Money("Payables", J.D(k, "totalPayables")),
            Money("Closing Stock", J.D(k, "closingStockValue")),
            Money("Net Working Capital", J.D(k, "netWorkingCapital"),
                J.D(k, "netWorkingCapital") < 0 ? SummaryTone.Negative : SummaryTone.Neutral));
    }

    // ───────────────────── The books' stock-in-hand basis ─────────────────

    private static TabulatedReport StockBasisReport(JsonElement r)
    {
        // These two flags each pick between two wordings, both for the table rows and for the
        // cards.
        var usesLedger = J.B(r, "effectiveUseLedger");
        var auto = J.B(r, "isAuto");
        var t = new TB("Stock Valuation Basis").Text("Setting", 260).Text("Value", 420);
        t.Row(["Closing stock is taken from", usesLedger
            ? "The Stock-in-Hand ledger balance (Tally books)"
            : "Inventory valuation of stock items"]);
        t.Row(["How it was decided", auto
            ? "Automatic - follows how the books were kept"
            : "Fixed in settings"]);
        // The note passed to Done points the reader to where the basis is changed.
        return One(t.Done("Change it in the web app under Reports > Stock Basis, or ask your administrator."),
            Card("Basis", usesLedger ? "Stock ledger" : "Item valuation"),
            Card("Mode", auto ? "Automatic" : "Manual"));
    }

    // ───────────────────── High moving items ─────────────────

    private static TabulatedReport HighMovingItems(JsonElement r)
    {
        var t = new TB("High Moving Items").Cnt("Rank").Text("Item", 260).Text("Item Group")
            .Qty("Qty Sold").Amt("Sales Value");
        foreach (var p in J.A(r, "lines"))
            t.Row([J.I(p, "rank"), J.S(p, "itemName"), J.S(p, "itemGroupName"),
                   Fmt.Qty(J.D(p, "quantitySold"), J.S(p, "unitSymbol")), J.D(p, "salesValue")],
                meta: M.Item(p, "stockItemId"));
        // The total row takes its quantity and value from payload totals rather than summing the
        // rows. No unit symbol is passed, while each row formats its own unit.
        t.Total(null, "Total", null, Fmt.Qty(J.D(r, "totalQuantitySold")), J.D(r, "totalSalesValue"));
        // Here Count is read after Total has added its row, so one is subtracted to leave the item
        // rows. For example, 12 items plus the total give 13, shown as 12.
        return One(t.Done(),
            Money("Sales Value", J.D(r, "totalSalesValue")),
            Card("Items", Fmt.Cnt(t.Count - 1)));
    }

    // ───────────────────── High margin items ─────────────────

    private static TabulatedReport HighMarginItems(JsonElement r)
    {
        var t = new TB("High Margin Items").Cnt("Rank").Text("Item", 240).Text("Item Group")
            .Qty("Qty Sold").Amt("Sales Value").Amt("COGS").Amt("Gross Profit").Pct("GP %");
        // Rows are flagged with alert only when gross profit is below zero. Zero is not flagged.
        foreach (var p in J.A(r, "lines"))
            t.Row([J.I(p, "rank"), J.S(p, "itemName"), J.S(p, "itemGroupName"),
                   Fmt.Qty(J.D(p, "quantitySold"), J.S(p, "unitSymbol")), J.D(p, "salesValue"),
                   J.D(p, "cogs"), J.D(p, "grossProfit"), J.D(p, "grossProfitPercent")],
                meta: M.Item(p, "stockItemId"), alert: J.D(p, "grossProfit") < 0);
        // The quantity total is left null here. The GP % total comes from the payload instead of
        // being derived from the row percentages.
        t.Total(null, "Total", null, null, J.D(r, "totalSalesValue"), J.D(r, "totalCogs"),
            J.D(r, "totalGrossProfit"), J.D(r, "grossProfitPercent"));
        return One(t.Done(),
            Money("Sales Value", J.D(r, "totalSalesValue")),
            Money("Gross Profit", J.D(r, "totalGrossProfit"), SummaryTone.Positive),
            Card("GP %", Fmt.Pct(J.D(r, "grossProfitPercent"))));
    }

    // ───────────────────── Non moving items ─────────────────

    private static TabulatedReport NonMovingItems(JsonElement r)
    {
        var t = new TB("Non Moving Items").Text("Item", 260).Text("Item Group")
            .Qty("Current Stock Qty").Amt("Current Stock Value").Date("Last Sale Date").Cnt("Days Since Last Sale");
        // idle adds up the stock value of each listed row. It feeds both the total row and the
        // Warning card.
        decimal idle = 0;
        foreach (var p in J.A(r, "lines"))
        {
            idle += J.D(p, "currentStockValue");
            // When neverSold is set, the last-sale cell reads "Never sold" whatever date is
            // present. The days cell shows a dash when no integer comes back.
            t.Row([J.S(p, "itemName"), J.S(p, "itemGroupName"),
                   Fmt.Qty(J.D(p, "currentStockQty"), J.S(p, "unitSymbol")), J.D(p, "currentStockValue"),
                   J.B(p, "neverSold") ? "Never sold" : Fmt.Date(J.Dt(p, "lastSaleDate")),
                   J.IN(p, "daysSinceLastSale") is int d ? Fmt.Cnt(d) : "—"],
                meta: M.Item(p, "stockItemId"));
        }
        // Only the stock value column gets a total. The other five cells are null.
        t.Total("Total", null, null, idle, null, null);
        // As in HighMovingItems, Count includes the total row, so one is subtracted.
        return One(t.Done("Items with stock but no sale between " + Fmt.Period(J.Dt(r, "fromDate"), J.Dt(r, "toDate")) + "."),
            Card("Items", Fmt.Cnt(t.Count - 1)),
            Money("Idle Stock Value", idle, SummaryTone.Warning));
    }

    // ───────────────────── Top customers / suppliers ─────────────────

    private static TabulatedReport TopPartyList(JsonElement r, bool customers)
    {
        // The customers flag picks the title, headers and property names. The row shape stays the
        // same either way.
        var t = new TB(customers ? "Top Customers" : "Top Suppliers").Cnt("Rank")
            .Text(customers ? "Customer" : "Supplier", 260).Text("Account Group")
            .Amt(customers ? "Sales Value (Invoice, incl. tax)" : "Purchase Value (Invoice, incl. tax)")
            .Cnt("Vouchers");
        // nameProp is also handed to M.Ledger, so the row metadata uses the same name property as
        // the displayed column.
        var nameProp = customers ? "customerName" : "supplierName";
        var valueProp = customers ? "salesValue" : "purchaseValue";
        foreach (var p in J.A(r, "lines"))
            t.Row([J.I(p, "rank"), J.S(p, nameProp), J.S(p, "accountGroupName"), J.D(p, valueProp), J.I(p, "voucherCount")],
                meta: M.Ledger(p, "ledgerId", nameProp));
        // The total comes from the payload, not from summing the listed rows.
        var total = J.D(r, customers ? "totalSalesValue" : "totalPurchaseValue");
        t.Total(null, "Total", null, total, null);
        return One(t.Done(), Money(customers ? "Total Sales" : "Total Purchases", total));
    }

    // ───────────────────── Top GP customers ─────────────────

    private static TabulatedReport TopGpCustomers(JsonElement r)
    {
        var t = new TB("Top GP Customers").Cnt("Rank").Text("Customer", 240).Text("Account Group")
            .Amt("Item Sales Value (ex-tax)").Amt("COGS").Amt("Gross Profit").Pct("GP %");
        foreach (var p in J.A(r, "lines"))
            t.Row([J.I(p, "rank"), J.S(p, "customerName"), J.S(p, "accountGroupName"),
                   J.D(p, "salesValue"), J.D(p, "cogs"), J.D(p, "grossProfit"), J.D(p, "grossProfitPercent")],
                meta: M.Ledger(p, "ledgerId", "customerName"), alert: J.D(p, "grossProfit") < 0);
        // The seven cells leave rank and account group null and fill the four figure columns from
        // payload totals.
        t.Total(null, "Total", null, J.D(r, "totalSalesValue"), J.D(r, "totalCogs"),
            J.D(r, "totalGrossProfit"), J.D(r, "grossProfitPercent"));
        return One(t.Done(),
            Money("Gross Profit", J.D(r, "totalGrossProfit"), SummaryTone.Positive),
            Card("GP %", Fmt.Pct(J.D(r, "grossProfitPercent"))));
    }

    // ───────────────────── Key material supplier analysis ─────────────────

    private static TabulatedReport KeyMaterialSupplier(JsonElement r)
    {
        // Nine columns are shared by two row kinds: an item group row and one detail row per
        // supplier beneath it.
        var t = new TB("Key Materials").Text("Item / Supplier", 280).Text("Item Group")
            .Qty("Total Qty").Amt("Total Purchase Value").Cnt("Suppliers")
            .Rate("Avg Rate (Qty-Weighted)").Rate("Latest Month Rate").Text("Min / Max Monthly Rate").Text("Months Won");
        foreach (var p in J.A(r, "items"))
        {
            // The key, "i:" plus the stock item id, is passed as parent on each supplier row to
            // attach it to this item's group row.
            var key = "i:" + J.S(p, "stockItemId");
            var unit = J.S(p, "unit");
            // cheapest is the lowest positive avgRate among the item's suppliers. Zero and
            // negative rates are skipped, and DefaultIfEmpty(0) makes Min return 0 rather than
            // throw when none remain. For example, rates 0, 52.5 and 48 give 48, and rates that
            // are all 0 give 0.
            var cheapest = J.A(p, "topSuppliers").Select(s => J.D(s, "avgRate")).Where(x => x > 0).DefaultIfEmpty(0).Min();
            // The group row puts cheapest under the qty-weighted average column and leaves the
            // latest, min/max and months-won columns null.
            t.Row([J.S(p, "itemName"), J.S(p, "itemGroupName"), Fmt.Qty(J.D(p, "totalQty"), unit),
                   J.D(p, "totalPurchaseValue"), J.I(p, "supplierCount"), cheapest, null, null, null],
                ReportRowKind.Group, key: key);
            // Each supplier row sits at level 1 and starts with its rank. It joins the min and max
            // rates into one text cell and shows months won against months supplied, for example
            // "3 of 5".
            foreach (var s in J.A(p, "topSuppliers"))
                t.Row([$"#{J.I(s, "rank")}  {J.S(s, "supplierName")}", null, Fmt.Qty(J.D(s, "totalQty"), unit),
                       J.D(s, "totalValue"), null, J.D(s, "avgRate"), J.D(s, "latestMonthRate"),
                       Fmt.Amt(J.D(s, "minMonthlyRate")) + " / " + Fmt.Amt(J.D(s, "maxMonthlyRate")),
                       $"{J.I(s, "monthsWon")} of {J.I(s, "monthsSupplied")}"],
                    ReportRowKind.Detail, 1, WithItem(M.Ledger(s, "ledgerId", "supplierName"), p), parent: key);
        }
        // Only the purchase value column is totalled, from the payload grand total.
        t.Total("Total", null, null, J.D(r, "grandTotalPurchaseValue"), null, null, null, null, null);
        // The note reflects isConfigured. Without a configured group, every purchased item is
        // listed.
        var note = J.B(r, "isConfigured")
            ? "Key materials from item group: " + J.S(r, "configuredGroupName") + "."
            : "No key-material item group is configured (Settings › Report Configuration), so every purchased item is listed.";
        // Condensed is applied before Done finalises the table.
        t.Condensed();
        return One(t.Done(note),
            Money("Purchase Value", J.D(r, "grandTotalPurchaseValue")),
            Card("Items", Fmt.Cnt(J.A(r, "items").Count())));
    }

    /// <summary>
    /// Writes the parent item's id and name into the same metadata object and returns it. A
    /// supplier row then carries both its ledger and the item it was listed under.
    /// </summary>
    private static ReportRowMetadata WithItem(ReportRowMetadata m, JsonElement item)
    {
        m.StockItemId = J.G(item, "stockItemId");
        m.StockItemName = J.S(item, "itemName");
        return m;
    }

    // ───────────────────── Reward points ─────────────────

    private static TabulatedReport RewardPoints(JsonElement r)
    {
        // Ten columns are declared, matching the ten cells of each row below.
        var t = new TB("Reward Points").Cnt("Rank").Text("Customer", 240).Cnt("Opening Balance")
            .Cnt("Points Earned").Cnt("Points Reversed").Cnt("Redeemed").Cnt("Adjusted").Cnt("Net (Period)")
            .Cnt("Invoices").Cnt("Current Balance");
        // Only opening balance, current balance and invoice counts are summed from the rows. The
        // period point totals come from the payload.
        var opening = 0; var balance = 0; var invoices = 0;
        foreach (var p in J.A(r, "customers"))
        {
            opening += J.I(p, "openingBalance");
            balance += J.I(p, "currentBalance");
            invoices += J.I(p, "invoiceCount");
            t.Row([J.I(p, "rank"), J.S(p, "customerName"), J.I(p, "openingBalance"), J.I(p, "pointsEarnedInPeriod"),
                   J.I(p, "pointsReversedInPeriod"), J.I(p, "pointsRedeemedInPeriod"), J.I(p, "pointsAdjustedInPeriod"),
                   J.I(p, "netPointsInPeriod"), J.I(p, "invoiceCount"), J.I(p, "currentBalance")],
                meta: M.Ledger(p, "ledgerId", "customerName"));
        }
        // The total row mixes the three running sums with the payload period totals, each in its
        // own column position.
        t.Total(null, "Total", opening, J.I(r, "totalPointsEarnedInPeriod"), J.I(r, "totalPointsReversedInPeriod"),
            J.I(r, "totalPointsRedeemedInPeriod"), J.I(r, "totalPointsAdjustedInPeriod"),
            J.I(r, "totalNetPointsInPeriod"), invoices, balance);
        var basis = J.S(r, "calculationBasis");
        // The note always states whether the programme is on. The basis and the eligible group are
        // appended with " · " only when their strings are non-empty.
        var note = (J.B(r, "isEnabled") ? "Reward points programme is ON" : "Reward points programme is OFF (points already earned are still shown)")
            + (basis.Length > 0 ? " · basis: " + basis : "")
            + ((J.S(r, "eligibleStockGroupName") is { Length: > 0 } g) ? " · eligible group: " + g : "");
        // The Live Balance card shows the summed current balances, not a payload total.
        return One(t.Done(note),
            Card("Points Earned", Fmt.Cnt(J.I(r, "totalPointsEarnedInPeriod")), SummaryTone.Positive),
            Card("Net (Period)", Fmt.Cnt(J.I(r, "totalNetPointsInPeriod"))),
            Card("Live Balance", Fmt.Cnt(balance)));
    }

    // ───────────────────── Dealer qty sales analysis ─────────────────

    private static TabulatedReport DealerQtySalesAnalysis(JsonElement r)
    {
        // The number of month labels sets how many month columns exist. It also bounds the month
        // loops for each dealer row and for the totals row.
        var months = J.Strings(r, "monthLabels");
        var t = new TB("Dealer Qty Sales").Text("Dealer", 220).Qty("Yearly Expected Avg Capacity").Qty("This Month Expected");
        // Month columns are inserted between the fixed leading and trailing columns.
        foreach (var m in months) t.Qty(m);
        t.Qty("Total").Qty("Projected (Month)").Pct("Achievement").Text("Status");
        foreach (var p in J.A(r, "dealers"))
        {
            var row = new List<object?> { J.S(p, "dealerName"), J.D(p, "yearlyExpectedAvgCapacity"), J.D(p, "thisMonthExpectedCapacity") };
            var qty = J.Numbers(p, "monthlyQuantities");
            // Rows are padded with 0 when a dealer has fewer quantities than labels, and extra
            // quantities are dropped. For example, three labels and two quantities give q1, q2 and
            // 0.
            for (var i = 0; i < months.Count; i++) row.Add(i < qty.Count ? qty[i] : 0m);
            row.Add(J.D(p, "totalQuantity"));
            row.Add(J.D(p, "projectedMonthQuantity"));
            // Achievement shows a dash when no decimal comes back.
            row.Add(J.DN(p, "achievementPercent") is decimal a ? Fmt.Pct(a) : "—");
            var s = J.S(p, "status");
            // Only "OnTrack" and "Behind" are mapped. Any other status, including empty, reads
            // "Not Rated", and only Behind rows are flagged.
            row.Add(s == "OnTrack" ? "On Track" : s == "Behind" ? "Behind" : "Not Rated");
            t.Row([.. row], meta: M.Ledger(p, "ledgerId", "dealerName"), alert: s == "Behind");
        }
        // The totals row is built as a list because its length depends on the month count. It is
        // then added with ReportRowKind.Total.
        var totals = new List<object?> { "Total", J.D(r, "totalYearlyExpectedAvgCapacity"), J.D(r, "totalThisMonthExpectedCapacity") };
        var monthly = J.Numbers(r, "monthlyTotals");
        // Monthly totals are padded or trimmed to the label count the same way as the dealer rows.
        for (var i = 0; i < months.Count; i++) totals.Add(i < monthly.Count ? monthly[i] : 0m);
        totals.Add(J.D(r, "grandTotalQuantity"));
        totals.Add(J.D(r, "totalProjectedMonthQuantity"));
        // The two nulls fill the Achievement and Status columns.
        totals.Add(null);
        totals.Add(null);
        t.Row([.. totals], ReportRowKind.Total);
        // The {0.##} format trims trailing zeros from the growth figure, so 5.50 shows as 5.5.
        return One(t.Done($"Dealers: {J.S(r, "accountGroupName")} · Item group: {J.S(r, "itemGroupName")} · Growth assumption: +{J.D(r, "growthPercent"):0.##}% · {J.I(r, "daysElapsed")} of {J.I(r, "daysInMonth")} days of {J.S(r, "currentMonthLabel")} elapsed."),
            Card("Total Qty", Fmt.Qty(J.D(r, "grandTotalQuantity"))),
            Card("Dealers", Fmt.Cnt(J.A(r, "dealers").Count())));
    }

    // ───────────────────── Top customers this month / year ─────────────────

    private static TabulatedReport TopCustomersMonthYear(JsonElement r)
    {
        // Each side numbers and totals only its own rows. Its note is the period built from the
        // given from and to dates.
        ReportTable Side(string title, string prop, DateOnly? from, DateOnly? to)
        {
            var t = new TB(title).Cnt("#").Text("Customer", 260).Cnt("Vouchers").Amt("Amount");
            var n = 0;
            decimal total = 0;
            foreach (var p in J.A(r, prop))
            {
                total += J.D(p, "amount");
                t.Row([++n, J.S(p, "name"), J.I(p, "count"), J.D(p, "amount")], meta: M.Ledger(p, "ledgerId", "name"));
            }
            t.Total(null, "Total", null, total);
            return t.Done(Fmt.Period(from, to));
        }
        return Many([
            Side("This Month", "monthItems", J.Dt(r, "monthFromDate"), J.Dt(r, "monthToDate")),
            Side("This Financial Year", "yearItems", J.Dt(r, "yearFromDate"), J.Dt(r, "yearToDate"))]);
    }

    // ───────────────────── Top moving products ─────────────────

    private static TabulatedReport TopMovingProducts(JsonElement r)
    {
        var t = new TB("Top Moving Products").Cnt("#").Text("Item", 280).Qty("Quantity Sold").Amt("Sales Value")
            .Pct("Qty %").Pct("Value %");
        var n = 0;
        // qTotal and vTotal sum only the listed items. They are used for the total row and the
        // Sales Value card.
        decimal qTotal = 0, vTotal = 0;
        foreach (var p in J.A(r, "items"))
        {
            qTotal += J.D(p, "quantitySold"); vTotal += J.D(p, "salesValue");
            t.Row([++n, J.S(p, "itemName"), Fmt.Qty(J.D(p, "quantitySold"), J.S(p, "unitSymbol")),
                   J.D(p, "salesValue"), J.D(p, "qtyOccupancyPercent"), J.D(p, "valueOccupancyPercent")],
                meta: M.Item(p, "stockItemId"));
        }
        // Group totals from the payload are the denominators for the total row's share. For
        // example, 300 listed out of 1,200 gives 25. A zero group total gives null instead of
        // dividing by zero.
        var qTotalAll = J.D(r, "groupTotalQuantity");
        var vTotalAll = J.D(r, "groupTotalSalesValue");
        // Count is read as an argument before Total adds its row, so it equals the product rows.
        t.Total(null, $"Total ({t.Count} Products)", Fmt.Qty(qTotal), vTotal,
            qTotalAll != 0 ? qTotal / qTotalAll * 100 : null, vTotalAll != 0 ? vTotal / vTotalAll * 100 : null);
        // The item group is appended to the period note only when it is non-empty.
        var group = J.S(r, "itemGroupName");
        return One(t.Done(Fmt.Period(J.Dt(r, "fromDate"), J.Dt(r, "toDate"))
                + (group is { Length: > 0 } ? " · Item group: " + group : "")),
            Money("Sales Value", vTotal));
    }

    // ───────────────────── Top receivables ─────────────────

    private static TabulatedReport TopReceivables(JsonElement r)
    {
        var t = new TB("Top Receivables").Cnt("#").Text("Customer", 280).Amt("Outstanding Balance");
        var n = 0;
        decimal total = 0;
        foreach (var p in J.A(r, "receivables"))
        {
            total += J.D(p, "amount");
            t.Row([++n, J.S(p, "name"), J.D(p, "amount")], meta: M.Ledger(p, "ledgerId", "name"));
        }
        // The total row sums only the rows listed, while the card shows the payload's
        // totalReceivables. The two can differ, as the label signals.
        t.Total(null, "Total (rows shown above)", total);
        return One(t.Done("Debtor balances as on " + Fmt.Date(J.Dt(r, "asOfDate")) + "."), Money("Total Receivables", J.D(r, "totalReceivables"), SummaryTone.Positive));
    }

    // ───────────────────── Monthwise business trend ─────────────────

    private static TabulatedReport MonthwiseTrend(JsonElement r)
    {
        // Margin is net over sales as a percentage with one decimal in the Fmt.India culture.
        // Sales of 1,000 with net 250 give "25.0%". Sales of zero or below give a dash.
        string Margin(decimal sales, decimal net) => sales > 0 ? (net / sales * 100).ToString("0.0", Fmt.India) + "%" : "—";
        var t = new TB("Monthwise Business Trend").Text("Month", 0).Amt("Sales").Amt("Purchase").Amt("Net (Sales - Purchase)").Text("Margin %");
        decimal sSales = 0, sPurchase = 0;
        foreach (var p in J.A(r, "points"))
        {
            var sales = J.D(p, "salesAmount");
            var purchase = J.D(p, "purchaseAmount");
            sSales += sales; sPurchase += purchase;
            // Months where purchases exceed sales are flagged.
            t.Row([J.S(p, "monthLabel"), sales, purchase, sales - purchase, Margin(sales, sales - purchase)],
                alert: sales - purchase < 0);
        }
        // The month count is read before Total adds its row.
        t.Total($"Total ({t.Count} Months)", sSales, sPurchase, sSales - sPurchase, Margin(sSales, sSales - sPurchase));
        // The cards use payload totals rather than the running sums behind the total row.
        return One(t.Done(), Money("Total Sales", J.D(r, "totalSales"), SummaryTone.Positive),
            Money("Total Purchases", J.D(r, "totalPurchases")),
            Money("Net", J.D(r, "totalNet"), J.D(r, "totalNet") < 0 ? SummaryTone.Negative : SummaryTone.Neutral));
    }

    // ───────────────────── Salesmen performance / receivable ─────────────────

    private static TabulatedReport SalesmenPerformance(JsonElement r)
    {
        // The payload total is the denominator for each salesman's share, and for the total row's
        // share and average order.
        var total = J.D(r, "totalSalesAmount");
        // Two tables are filled in one pass: the ranking with core customers, and the monthly
        // trend.
        var main = new TB("Salesmen").Text("Rank").Text("Salesman / Executive / Customer", 280).Amt("Total Sales (₹)")
            .Pct("Share").Cnt("Invoices").Cnt("Customers").Amt("Avg Order");
        var trend = new TB("Monthly Trend").Text("Salesman / Month", 280).Cnt("Invoices").Amt("Gross Sales");
        var rank = 0; var invoiceTotal = 0;
        foreach (var p in J.A(r, "items"))
        {
            // Rank follows payload order, and the first row is labelled "#1 Top".
            rank++;
            var sales = J.D(p, "salesAmount");
            var invoices = J.I(p, "invoiceCount");
            invoiceTotal += invoices;
            // gk links core customer rows in the main table, and tk links month rows in the trend
            // table. The separate prefixes keep the two tables' keys distinct.
            var gk = "s:" + rank;

            // Share is rounded to one decimal and average order to two, both away from zero. For
            // example, 25,000 out of 200,000 gives 12.5, and 25,000 over 3 invoices gives 8333.33.
            // A zero denominator gives 0.
            main.Row([rank == 1 ? "#1 Top" : $"#{rank}", J.S(p, "salesmanName"), sales,
                      total > 0 ? Math.Round(sales / total * 100, 1, MidpointRounding.AwayFromZero) : 0m,
                      invoices, J.I(p, "customerCount"),
                      invoices > 0 ? Math.Round(sales / invoices, 2, MidpointRounding.AwayFromZero) : 0m],
                ReportRowKind.Group, key: gk);
            // A customer's share is measured against its salesman's sales, not the overall total.
            foreach (var c in J.A(p, "coreCustomers"))
            {
                var cs = J.D(c, "salesAmount");
                main.Row([null, J.S(c, "customerName"), cs,
                          sales > 0 ? Math.Round(cs / sales * 100, 1, MidpointRounding.AwayFromZero) : 0m,
                          J.I(c, "invoiceCount"), null, null],
                    meta: new ReportRowMetadata { LedgerId = J.G(c, "customerLedgerId"), LedgerName = J.S(c, "customerName") },
                    level: 1, parent: gk);
            }

            var tk = "t:" + rank;
            trend.Row([J.S(p, "salesmanName"), invoices, sales], ReportRowKind.Group, key: tk);
            foreach (var m in J.A(p, "monthlyTrend"))
                trend.Row([J.S(m, "monthYear"), J.I(m, "invoiceCount"), J.D(m, "salesAmount")], level: 1, parent: tk);
        }
        // The total share is 100 only when the total is positive, and 0 otherwise.
        main.Total(null, $"Total ({rank} Salesmen)", total, total > 0 ? 100m : 0m, invoiceTotal, null,
            invoiceTotal > 0 ? Math.Round(total / invoiceTotal, 2, MidpointRounding.AwayFromZero) : 0m);
        // Both tables are condensed before Done. Only the main table gets the navigation note.
        var mainTable = main.Condensed().Done("Open a salesman (Enter / double-click) to see his core customers; the Monthly Trend table shows his sales month by month.");
        var trendTable = trend.Condensed().Done();
        var app = Many([mainTable, trendTable]);
        // Summary items are added to the result after Many, instead of being passed as card
        // arguments.
        app.Summary.Add(new ReportSummaryItem("Total Sales", Fmt.AmtZero(total)) { Tone = SummaryTone.Positive });
        app.Summary.Add(new ReportSummaryItem("Salesmen", Fmt.Cnt(rank)));
        app.Summary.Add(new ReportSummaryItem("Invoices", Fmt.Cnt(invoiceTotal)));
        return app;
    }

    private static TabulatedReport SalesmenReceivables(JsonElement r)
    {
        var t = new TB("Salesmen Receivable").Cnt("#").Text("Salesman", 240).Cnt("Bills").Amt("Pending Amount");
        var n = 0;
        var bills = 0;
        foreach (var p in J.A(r, "items"))
        {
            bills += J.I(p, "billCount");
            // Rows here are added through Detail rather than Row. Bills are summed from the rows,
            // while the pending amount total comes from the payload.
            t.Detail([++n, J.S(p, "salesmanName"), J.I(p, "billCount"), J.D(p, "pendingAmount")]);
        }
        t.Total(null, "Total", bills, J.D(r, "totalReceivable"));
        return One(t.Done(), Money("Total Receivable", J.D(r, "totalReceivable")));
    }
}

/*
 * Turns JSON report payloads into tabulated reports: a business flash, an item-wise stock summary,
 * sales-order fulfilment and item-wise gross profit. Each layout reads fields of the JsonElement
 * it is given and builds its tables column by column. It then adds one row per array element plus
 * totals, and returns the finished tables with their summary cards through One or Many. The
 * layouts share no state. RateOf and ClosingShown supply the derived rate and value cells of the
 * stock summary.
 */
namespace ElraTro.Desktop.Core.Reports;

using System.Globalization;
using System.Text.Json;

public static partial class ReportLayouts
{
    #region Business reports
    #region Business Flash

    /// <summary>
    /// Builds the flash from the sales, cash, money, purchases and previous objects and several
    /// top-level arrays. Optional sections appear only when their data is present: highlights,
    /// month, position, stock, margin, top customers, collectors, post-dated cheques and day by
    /// day.
    /// </summary>
    private static TabulatedReport BusinessFlash(JsonElement r)
    {
        var sales = J.O(r, "sales"); var cash = J.O(r, "cash"); var money = J.O(r, "money");
        var purchases = J.O(r, "purchases"); var prev = J.O(r, "previous");

        var s = new TB("Sales").Text("Particulars", 280).Amt("Amount");
        s.Detail("Gross sales (items)", J.D(sales, "grossSales"));
        s.Detail("Less: discount", J.D(sales, "discount"));
        s.Detail("Taxable value", J.D(sales, "taxableValue"));
        s.Detail("Add: tax (GST / cess)", J.D(sales, "tax"));
        // Other charges and round off rows are left out when they are zero. Net sales is read from
        // netSales, not added up from the rows shown.
        if (J.D(sales, "otherCharges") != 0) s.Detail("Add: other charges", J.D(sales, "otherCharges"));
        if (J.D(sales, "roundOff") != 0) s.Detail("Round off", J.D(sales, "roundOff"));
        s.Total("Net sales", J.D(sales, "netSales"));
        // The return bill count goes into the label, so 2 return bills gives "Less: sales returns
        // (2 bill(s))".
        s.Detail($"Less: sales returns ({J.I(sales, "returnBills")} bill(s))", J.D(sales, "returns"));
        s.Total("Net after returns", J.D(sales, "netAfterReturns"));

        var tenders = new TB("How customers paid")
            .Text("Paid by", 220).Cnt("Bills").Amt("Local").Amt("Interstate").Amt("Amount").Pct("Share %");
        foreach (var t in J.A(r, "tenders"))
            tenders.Detail(J.S(t, "mode"), J.I(t, "bills"), J.D(t, "local"), J.D(t, "interstate"),
                           J.D(t, "amount"), J.D(t, "sharePercent"));
        // The Local, Interstate and Amount totals are summed over the tender rows rather than read
        // from the payload, and Bills and Share % stay empty. The tenders array is walked once
        // more for each sum.
        tenders.Total("Total", null, J.A(r, "tenders").Sum(t => J.D(t, "local")),
                      J.A(r, "tenders").Sum(t => J.D(t, "interstate")),
                      J.A(r, "tenders").Sum(t => J.D(t, "amount")), null);

        // One ranking table per list of top rows the report holds.
        TB Top(string title, string nameHeader, string field)
        {
            // Items, groups and customers share these four columns; field names the array to read.
            var t = new TB(title).Text(nameHeader, 260).Qty("Qty").Cnt("Bills").Amt("Amount");
            foreach (var x in J.A(r, field))
                t.Detail(J.S(x, "name"), J.D(x, "quantity"), J.I(x, "bills"), J.D(x, "amount"));
            return t;
        }

        var cashT = new TB("Cash in hand").Text("Particulars", 280).Amt("Amount");
        cashT.Detail("Opening cash", J.D(cash, "opening"));
        cashT.Detail("Add: cash in", J.D(cash, "cashIn"));
        cashT.Detail("Less: cash out", J.D(cash, "cashOut"));
        // The closing row is a total row flagged as an alert when closing cash is below zero, the
        // same test the Cash in Hand card uses for its tone.
        cashT.Row(["Closing cash", J.D(cash, "closing")], ReportRowKind.Total,
                  alert: J.D(cash, "closing") < 0);

        // The receipt and payment counts go into the title, not into rows.
        var moneyT = new TB($"Receipts ({J.I(money, "receiptCount")}) and payments ({J.I(money, "paymentCount")})")
            .Text("Particulars", 280).Amt("Amount");
        moneyT.Detail("Received in cash", J.D(money, "receiptsCash"));
        moneyT.Detail("Received in bank / UPI", J.D(money, "receiptsBank"));
        moneyT.Total("Total received", J.D(money, "receiptsTotal"));
        moneyT.Detail("Paid to suppliers", J.D(money, "paymentsToSuppliers"));
        moneyT.Detail("Expenses paid", J.D(money, "expenses"));
        if (J.D(money, "otherPayments") != 0) moneyT.Detail("Other payments", J.D(money, "otherPayments"));
        moneyT.Total("Total paid", J.D(money, "paymentsTotal"));

        var purchaseT = new TB("Purchases").Text("Particulars", 280).Amt("Amount");
        purchaseT.Detail($"Purchases ({J.I(purchases, "bills")} bill(s))", J.D(purchases, "value"));
        purchaseT.Detail($"Less: returns ({J.I(purchases, "returnBills")})", J.D(purchases, "returns"));
        purchaseT.Total("Net purchases", J.D(purchases, "netPurchases"));
        // The cash / credit split is shown only when purchase value is non-zero. The interstate
        // row further needs its own non-zero value.
        if (J.D(purchases, "value") != 0)
        {
            purchaseT.Detail("Paid on the bill (cash / bank)", J.D(purchases, "cash"));
            purchaseT.Detail("On supplier credit", J.D(purchases, "credit"));
            if (J.D(purchases, "interstate") != 0)
                purchaseT.Detail("From other states", J.D(purchases, "interstate"));
        }

        var cashiers = new TB("By cashier")
            .Text("Cashier", 220).Cnt("Bills").Amt("Average bill").Amt("Sales").Cnt("Returns").Amt("Returned");
        foreach (var c in J.A(r, "cashiers"))
            cashiers.Detail(J.S(c, "cashier"), J.I(c, "bills"), J.D(c, "averageBillValue"),
                            J.D(c, "amount"), J.I(c, "returnBills"), J.D(c, "returns"));

        var hourly = new TB("Sales by hour").Text("Hour", 160).Cnt("Bills").Amt("Amount");
        foreach (var h in J.A(r, "hourly"))
            hourly.Detail(J.S(h, "label"), J.I(h, "bills"), J.D(h, "amount"));

        // Tables are shown in the order they are added. Highlights, month, position and
        // stock/margin go in first, ahead of the sales tables.
        var tables = new List<ReportTable>();

        var highlights = J.Strings(r, "highlights");
        // The Highlights table is added only when there is at least one line.
        if (highlights.Count > 0)
        {
            var hl = new TB("Highlights").Text("What stands out", 640);
            foreach (var line in highlights) hl.Detail(line);
            tables.Add(hl.Done());
        }

        if (J.Has(r, "month"))
        {
            var m = J.O(r, "month");
            // The title carries the month's fromDate formatted as a date.
            var mt = new TB($"Month so far (from {Fmt.Date(J.Dt(m, "fromDate"))})")
                .Text("Particulars", 280).Amt("Amount");
            mt.Detail($"Sales ({J.I(m, "bills")} bill(s))", J.D(m, "sales"));
            mt.Detail("Less: sales returns", J.D(m, "returns"));
            mt.Total("Net sales", J.D(m, "netSales"));
            mt.Detail("Average a day", J.D(m, "averageDailySales"));
            mt.Detail("Net purchases", J.D(m, "netPurchases"));
            tables.Add(mt.Done());
        }

        if (J.Has(r, "position"))
        {
            var p = J.O(r, "position");
            var pos = new TB($"Position at the end of {Fmt.Date(J.Dt(p, "asOn"))}")
                .Text("Particulars", 280).Amt("Amount");
            pos.Detail($"Receivable from customers ({J.I(p, "receivableParties")})", J.D(p, "receivables"));
            if (J.D(p, "customerAdvances") != 0)
                pos.Detail("Advances from customers", J.D(p, "customerAdvances"));
            pos.Detail($"Payable to suppliers ({J.I(p, "payableParties")})", J.D(p, "payables"));
            // Cash in hand comes from the cash section's closing figure, the same one shown in the
            // Cash in hand table, not from the position object.
            pos.Detail("Cash in hand", J.D(cash, "closing"));
            var banks = J.A(p, "banks").ToList();
            // Each bank row is indented by two spaces under the total. The Bank balance total,
            // read from bankTotal, is added only when there is at least one bank.
            foreach (var b in banks) pos.Detail("  " + J.S(b, "name"), J.D(b, "balance"));
            if (banks.Count > 0) pos.Total("Bank balance", J.D(p, "bankTotal"));
            tables.Add(pos.Done());
        }

        // Stock in hand at selling price and at cost, and the margin on the period's sales.
        if (J.Has(r, "stock") || J.Has(r, "margin"))
        {
            // One table holds both parts when either is present, with the stock rows first and the
            // margin rows after.
            var sm = new TB("Stock and margin").Text("Particulars", 280).Amt("Amount");
            if (J.Has(r, "stock"))
            {
                var st = J.O(r, "stock");
                sm.Detail($"Stock at selling price ({J.I(st, "itemsInStock")} items)",
                          J.D(st, "valueAtSellingPrice"));
                if (J.Has(st, "valueAtCost"))
                    sm.Detail("Stock at cost", J.D(st, "valueAtCost"));
                // The below-zero count becomes a text-only row, for example 3 gives "Items below
                // zero stock: 3". It appears only when the count is above zero.
                if (J.I(st, "itemsBelowZero") > 0)
                    sm.Detail($"Items below zero stock: {J.I(st, "itemsBelowZero")}");
            }
            if (J.Has(r, "margin"))
            {
                var mg = J.O(r, "margin");
                sm.Detail("Net sales without tax", J.D(mg, "netSalesWithoutTax"));
                sm.Detail("Less: cost of goods sold", J.D(mg, "cost"));
                // The percent is formatted to two decimals in the label, so 23.456 becomes "Margin
                // (23.46%)".
                sm.Total($"Margin ({J.D(mg, "marginPercent"):0.00}%)", J.D(mg, "margin"));
            }
            tables.Add(sm.Done());
        }

        // These tables are always added, in this order. The sales footnote lists counts and adds
        // the cancelled clause only when cancelledBills is above zero.
        tables.AddRange(
        [
            s.Done(
                $"{J.I(sales, "bills")} bill(s), {Fmt.Qty(J.D(sales, "quantitySold"))} qty, " +
                $"{J.I(sales, "itemLinesSold")} item line(s), {J.I(sales, "customers")} known customer(s)" +
                (J.I(sales, "cancelledBills") > 0 ? $", {J.I(sales, "cancelledBills")} cancelled" : "") +
                ". Net sales are bill values (after discount, with tax, without round off)."),
            tenders.Done(),
            cashT.Done(),
            moneyT.Done(),
            purchaseT.Done(),
            cashiers.Done(),
            hourly.Done(),
            Top("Top items", "Item", "topItems").Done(),
            Top("Top item groups", "Group", "topGroups").Done()
        ]);
        // Top customers is the only ranking table that depends on its key being present.
        if (J.Has(r, "topCustomers"))
            tables.Add(Top("Top customers", "Customer", "topCustomers").Done());

        // Per collector: collected, handed over and still to hand over.
        var collectors = J.A(r, "collectors").ToList();
        if (collectors.Count > 0)
        {
            var c = new TB("Collections by salesman / trip manager")
                .Text("Collected by", 200).Cnt("Receipts").Amt("Collected").Amt("Handed over")
                .Cnt("Pending receipts").Amt("To hand over").Text("Oldest pending", 120);
            // A row is flagged when the collector still holds money to hand over. The oldest
            // pending date is formatted as text in the last column.
            foreach (var x in collectors)
                c.Row([J.S(x, "collector"), J.I(x, "receipts"), J.D(x, "collected"), J.D(x, "handedOver"),
                       J.I(x, "pendingReceipts"), J.D(x, "pendingToSubmit"), Fmt.Date(J.Dt(x, "oldestPending"))],
                      ReportRowKind.Detail, alert: J.D(x, "pendingToSubmit") > 0);
            // Totals are summed across collectors. The oldest-pending column stays empty.
            c.Total("Total", collectors.Sum(x => J.I(x, "receipts")),
                    collectors.Sum(x => J.D(x, "collected")), collectors.Sum(x => J.D(x, "handedOver")),
                    collectors.Sum(x => J.I(x, "pendingReceipts")), collectors.Sum(x => J.D(x, "pendingToSubmit")), null);
            tables.Add(c.Done("To hand over: still with the collector up to the To date (also from earlier " +
                              "days) - hand it to the cashier in Line Receipts."));
        }

        // Post-dated cheques, money in and money out.
        var postDated = J.A(r, "postDated").ToList();
        if (postDated.Count > 0)
        {
            var pd = new TB("Post-dated cheques (next 90 days)")
                .Date("Date").Text("Voucher", 150).Text("Party", 200).Text("Bank", 160)
                .Amt("Money in").Amt("Money out");
            // The amount goes into Money in when moneyIn is true and into Money out otherwise. A
            // 5,000 cheque with moneyIn true shows 5,000 and 0.
            foreach (var x in postDated)
                pd.Detail(J.Dt(x, "date"), J.S(x, "voucherType") + " " + J.S(x, "number"), J.S(x, "party"),
                          J.S(x, "bank"),
                          J.B(x, "moneyIn") ? J.D(x, "amount") : 0m,
                          J.B(x, "moneyIn") ? 0m : J.D(x, "amount"));
            // The totals split by the same moneyIn flag, so each column total matches its rows.
            pd.Total(null, null, null, null,
                     postDated.Where(x => J.B(x, "moneyIn")).Sum(x => J.D(x, "amount")),
                     postDated.Where(x => !J.B(x, "moneyIn")).Sum(x => J.D(x, "amount")));
            tables.Add(pd.Done());
        }

        var days = J.A(r, "days").ToList();
        // Day by day needs more than one day, so a single-day flash has no such table.
        if (days.Count > 1)
        {
            var d = new TB("Day by day")
                .Date("Date").Cnt("Bills").Amt("Net sales").Amt("Returns");
            foreach (var day in days)
                d.Detail(J.Dt(day, "date"), J.I(day, "bills"), J.D(day, "netSales"), J.D(day, "returns"));
            d.Total(null, days.Sum(x => J.I(x, "bills")), days.Sum(x => J.D(x, "netSales")),
                    days.Sum(x => J.D(x, "returns")));
            tables.Add(d.Done());
        }

        // The change percent can be absent; the Compared card text and tone both depend on whether
        // it is there.
        var delta = J.DN(prev, "netSalesChangePercent");
        // A plus sign is added only for positive changes, because negatives carry their own sign.
        // 12.34 gives "+12.3% vs ₹…", -4 gives "-4% vs ₹…", and a missing value gives "previous
        // ₹…".
        var vs = delta is { } dl ? $"{(dl > 0 ? "+" : "")}{dl:0.#}% vs ₹{Fmt.AmtZero(J.D(prev, "netSales"))}"
                                 : "previous ₹" + Fmt.AmtZero(J.D(prev, "netSales"));
        // Compared is Negative below zero, Positive above zero, and Neutral at zero or when
        // missing. Returns turn Caution when above zero, and Cash in Hand turns Negative when
        // closing cash is below zero.
        return Many(tables,
            Money("Net Sales", J.D(sales, "netSales"), SummaryTone.Positive),
            Card("Compared", vs, delta is { } d2 ? (d2 < 0 ? SummaryTone.Negative : d2 > 0 ? SummaryTone.Positive : SummaryTone.Neutral) : SummaryTone.Neutral),
            Card("Bills", Fmt.Cnt(J.I(sales, "bills")), SummaryTone.Neutral),
            Money("Average Bill", J.D(sales, "averageBillValue"), SummaryTone.Neutral),
            Money("Sales Returns", J.D(sales, "returns"), J.D(sales, "returns") > 0 ? SummaryTone.Caution : SummaryTone.Neutral),
            Money("Cash in Hand", J.D(cash, "closing"), J.D(cash, "closing") < 0 ? SummaryTone.Negative : SummaryTone.Neutral));
    }

    #endregion
    #region Stock Summary

    /// <summary>
    /// Value over quantity, with zero quantity giving 0 instead of dividing by zero. For example
    /// 500 over 20 gives 25.
    /// </summary>
    private static decimal RateOf(decimal value, decimal qty) => qty == 0 ? 0 : value / qty;

    /// <summary>Item-wise opening / inward / outward / closing quantity, rate and value.</summary>
    private static TabulatedReport StockSummary(JsonElement r)
    {
        // Besides Particulars, each of the four stock columns gets a Quantity, Rate and Value
        // sub-column under its own name.
        var t = new TB("Stock Summary").Text("Particulars", 260);

        // A Qty + Rate + Amt triple per stock column.
        foreach (var name in new[] { "Opening Balance", "Inwards", "Outwards", "Closing Balance" })
            t.Qty("Quantity", name).Rate("Rate", name).Amt("Value", name);

        // These are running totals over all lines. stockValue holds only items with positive
        // closing quantity, and negativeValue holds only negative ones.
        decimal openingValue = 0, inwardValue = 0, outwardValue = 0, stockValue = 0, negativeValue = 0;
        // Rows are sorted by stock group name, then by item name.
        foreach (var l in J.A(r, "lines")
                           .OrderBy(l => J.S(l, "stockGroupName")).ThenBy(l => J.S(l, "itemName")))
        {
            var unit = J.S(l, "unitSymbol");
            decimal openingQty = J.D(l, "openingQty"), openingValueCell = J.D(l, "openingValue");
            decimal inwardQty = J.D(l, "inwardQty"), inwardValueCell = J.D(l, "inwardValue");
            decimal outwardQty = J.D(l, "outwardQty"), outwardValueCell = J.D(l, "outwardValue");
            decimal closingQty = J.D(l, "closingQty");

            // A zero cell has no rate to show; stock moved in or out shows the rate it went in or out at.
            var (closingRate, closingValueShown) = ClosingShown(l);

            openingValue += openingValueCell; inwardValue += inwardValueCell; outwardValue += outwardValueCell;
            // A closing quantity of exactly zero adds to neither total.
            if (closingQty > 0) stockValue += closingValueShown;
            else if (closingQty < 0) negativeValue += closingValueShown;

            // Only the opening and closing quantities carry the unit. Inward and outward rates
            // show only when stock actually moved, and otherwise show 0. The row is flagged when
            // closing quantity is negative.
            t.Row([J.S(l, "itemName"),
                   Fmt.Qty(openingQty, unit), RateOf(openingValueCell, openingQty), openingValueCell,
                   Fmt.Qty(inwardQty), inwardQty != 0 ? J.D(l, "inwardEffRate") : 0m, inwardValueCell,
                   Fmt.Qty(outwardQty), outwardQty != 0 ? J.D(l, "outwardEffRate") : 0m, outwardValueCell,
                   Fmt.Qty(closingQty, unit), closingRate, closingValueShown],
                 ReportRowKind.Detail, meta: M.Item(l, "stockItemId", "itemName"),
                 alert: closingQty < 0);
        }

        // The Grand Total closing value nets both parts, while the card shows only stock on hand.
        // With 10,000 on hand and -800 negative, the total shows 9,200 and the card shows 10,000.
        var negativeNet = stockValue + negativeValue;
        t.Total("Grand Total", null, null, openingValue, null, null, inwardValue,
                null, null, outwardValue, null, null, negativeNet);

        // The sentence on negative stock is appended only when negativeValue is non-zero.
        var subtitle = "Same stock walk as the Balance Sheet's Stock-in-Hand and the P&L's Opening / Closing Stock. Closing rate = the rate the closing value was worked out at, under each item's costing method."
                       + (negativeValue != 0 ? $" Negative stock is shown in red at its latest cost rate ({Fmt.Amt(negativeValue)}), as Tally does; the Balance Sheet counts the stock on hand ({Fmt.Amt(stockValue)})." : string.Empty);

        var cards = new List<ReportSummaryItem>
        {
            Money("Opening Value", openingValue, SummaryTone.Neutral),
            Money("Inwards", inwardValue, SummaryTone.Neutral),
            Money("Outwards", outwardValue, SummaryTone.Neutral),
            Money("Closing Value (on hand)", stockValue, SummaryTone.Positive)
        };
        // The Negative stock card is added only when there is negative stock.
        if (negativeValue != 0) cards.Add(Money("Negative stock", negativeValue, SummaryTone.Negative));
        return One(t.Done(subtitle), cards.ToArray());
    }

    // The closing rate and value shown: the value over the quantity when no rate is given, the negative-stock value when the item went negative.
    internal static (decimal Rate, decimal Value) ClosingShown(JsonElement l)
    {
        // The rate falls back to value over quantity only when closingRate is zero and quantity is
        // positive. For example quantity 10, value 250 and rate 0 give 25.
        decimal qty = J.D(l, "closingQty"), value = J.D(l, "closingValue");
        decimal rate = J.D(l, "closingRate");
        if (rate == 0m && qty > 0) rate = value / qty;
        // A negative quantity keeps the given rate but shows negativeStockValue. Zero or positive
        // quantities show closingValue.
        return qty < 0 ? (rate, J.D(l, "negativeStockValue")) : (rate, value);
    }
    #endregion
    #region Sales Order Fulfilment

    /// <summary>
    /// Builds an item-wise demand table and an order-wise line table, then five cards drawn mostly
    /// from payload totals.
    /// </summary>
    private static TabulatedReport SalesOrderFulfilment(JsonElement r)
    {
        var items = new TB("Item-wise demand")
            .Text("Item", 220).Text("Group").Cnt("Orders").Cnt("Customers")
            .Qty("Ordered").Qty("Dispatched").Qty("Pending").Qty("Short closed").Qty("Extra")
            .Pct("Fulfilment").Amt("Pending value").Qty("Stock in hand").Qty("To arrange").Date("Oldest pending");
        // This counts items whose pending quantity the stock cannot cover. It drives the last
        // card, which is Negative when above zero and Positive at zero.
        int notCovered = 0;
        foreach (var x in J.A(r, "items"))
        {
            var unit = J.S(x, "unitSymbol");
            decimal toArrange = J.D(x, "toArrangeQty");
            if (toArrange > 0) notCovered++;
            // To arrange shows the shortfall with its unit when above zero. Otherwise it shows "In
            // stock" when something is pending, and stays blank when nothing is pending. An empty
            // or unparsable oldest-pending date becomes null.
            items.Row([J.S(x, "itemName"), J.S(x, "itemGroupName"),
                       J.I(x, "orderCount"), J.I(x, "customerCount"),
                       Fmt.Qty(J.D(x, "orderedQty"), unit), Fmt.Qty(J.D(x, "dispatchedQty")),
                       Fmt.Qty(J.D(x, "pendingQty")), Fmt.Qty(J.D(x, "shortClosedQty")),
                       Fmt.Qty(J.D(x, "extraDispatchedQty")), J.D(x, "fulfilmentPercent"),
                       J.D(x, "pendingValue"), Fmt.Qty(J.D(x, "stockInHand")),
                       toArrange > 0 ? Fmt.Qty(toArrange, unit) : J.D(x, "pendingQty") > 0 ? "In stock" : "",
                       J.S(x, "oldestPendingOrderDate") is { Length: > 0, } d && DateOnly.TryParse(d, out var od) ? od : null],
                      ReportRowKind.Detail, meta: M.Item(x, "stockItemId", "itemName"), alert: toArrange > 0);
        }
        // Totals come from the payload, not from summing rows. The group, count and short-closed
        // columns stay empty.
        items.Total("Total", null, null, null, Fmt.Qty(J.D(r, "totalOrderedQty")), Fmt.Qty(J.D(r, "totalDispatchedQty")),
                    Fmt.Qty(J.D(r, "totalPendingQty")), null, null, J.D(r, "fulfilmentPercent"), J.D(r, "totalPendingValue"));

        // There is one row per order line; rows are flagged while quantity is still pending.
        var order = new TB("Order-wise")
            .Text("Order No", 110).Date("Order Date").Text("Customer", 200).Text("Item", 200)
            .Qty("Ordered").Qty("Dispatched").Qty("Balance").Text("Status", 110)
            .Text("Invoice", 110).Date("Invoice Date").Cnt("Days open");
        foreach (var x in J.A(r, "lines"))
        {
            decimal pending = J.D(x, "pendingQty");
            // Balance shows the pending quantity when above zero and the short-closed quantity
            // otherwise. Days open is left empty when zero or less. The order id and number go
            // into the row's metadata.
            order.Row([J.S(x, "orderNumber"),
                       J.S(x, "orderDate") is { Length: > 0, } od && DateOnly.TryParse(od, out var orderOn) ? orderOn : null,
                       J.S(x, "partyName"), J.S(x, "itemName"),
                       Fmt.Qty(J.D(x, "orderedQty"), J.S(x, "unitSymbol")), Fmt.Qty(J.D(x, "dispatchedQty")),
                       Fmt.Qty(pending > 0 ? pending : J.D(x, "shortClosedQty")), J.S(x, "status"),
                       J.S(x, "invoiceNumber"),
                       J.S(x, "invoiceDate") is { Length: > 0, } inv && DateOnly.TryParse(inv, out var invoiceOn) ? invoiceOn : null,
                       J.I(x, "daysOpen") is var d && d > 0 ? (object?)d : null],
                      ReportRowKind.Detail,
                      meta: new ReportRowMetadata { VoucherId = J.G(x, "orderId"), VoucherNumber = J.S(x, "orderNumber"), },
                      alert: pending > 0);
        }

        // Pending to dispatch turns Caution when any quantity is still pending.
        return Many([
            items.Done("Pending = still to dispatch on orders not billed yet; " +
                       "Short closed = billed with less than ordered; " +
                       "To arrange = pending the stock on hand cannot cover (produce or buy)."),
            order.Done("A line opens its order.")],
            Card("Orders", $"{J.I(r, "orderCount")} ({J.I(r, "openOrderCount")} open)", SummaryTone.Neutral),
            Money("Ordered value", J.D(r, "totalOrderedValue")),
            Money("Pending to dispatch", J.D(r, "totalPendingValue"), J.D(r, "totalPendingQty") > 0 ? SummaryTone.Caution : SummaryTone.Neutral),
            Card("Fulfilment", Fmt.Pct(J.D(r, "fulfilmentPercent")), SummaryTone.Neutral),
            Card("Items to produce / buy",
                 notCovered.ToString(CultureInfo.InvariantCulture),
                 notCovered > 0 ? SummaryTone.Negative : SummaryTone.Positive));
    }
    #endregion
    #region Sales Item-wise Profit

    /// <summary>
    /// There is one row per item with gross profit and GP %. The totals and cards are read from
    /// payload fields, not summed from the rows.
    /// </summary>
    private static TabulatedReport ItemProfitability(JsonElement r)
    {
        var profit = new TB("Item-wise Gross Profit")
            .Text("Item", 240).Text("Group")
            .Qty("Qty Sold").Amt("Sales Value").Amt("COGS").Amt("Gross Profit").Pct("GP %");
        // Rows with negative gross profit are flagged.
        foreach (var x in J.A(r, "lines"))
            profit.Row([J.S(x, "itemName"), J.S(x, "itemGroupName"),
                        Fmt.Qty(J.D(x, "quantitySold"), J.S(x, "unitSymbol")),
                        J.D(x, "salesValue"), J.D(x, "cogs"), J.D(x, "grossProfit"), J.D(x, "grossProfitPercent")],
                       ReportRowKind.Detail, meta: M.Item(x, "stockItemId", "itemName"),
                       alert: J.D(x, "grossProfit") < 0);
        // Qty Sold has no total, since quantities in different units are not added.
        profit.Total("Total", null, null, J.D(r, "totalSalesValue"), J.D(r, "totalCogs"), J.D(r, "totalGrossProfit"), J.D(r, "grossProfitPercent"));
        // The Gross Profit card is Negative below zero and Positive otherwise.
        return One(profit.Done("FIFO cost of the quantities sold in the period."),
            Money("Sales Value", J.D(r, "totalSalesValue")),
            Money("COGS", J.D(r, "totalCogs")),
            Money("Gross Profit", J.D(r, "totalGrossProfit"), J.D(r, "totalGrossProfit") < 0 ? SummaryTone.Negative : SummaryTone.Positive),
            Card("GP %", Fmt.Pct(J.D(r, "grossProfitPercent"))));
    }

    #endregion
    #endregion
}

/*
 * Builds the catalogue of ready-made report templates that the designer's library lists, and
 * returns it in a fixed display order. Unsorted writes out every template as a ReportDefinition
 * assembled from the C and F column helpers. T wraps each one into a ReportTemplateDto that
 * carries the definition's ToJson output. All then sorts that list by the position of each
 * template's group in Groups, using the written order as the tie-break. Groups is the only shared
 * state and nothing is cached, so each All call constructs every template and calls ToJson on each
 * definition anew.
 */
namespace BranoRel.Application.Features.Designer.Reports;

/// <summary>
/// The templates offered on the report designer's library side. Each one is a
/// complete <see cref="ReportDefinition"/>, so opening one shows the filters, the
/// columns and the totals already in place — and the user only has to press run.
///
/// These are a starting point, not a fixed set: the designer does not limit you to
/// them and a template opened and changed does not change the template itself.
/// </summary>
public static class ReportTemplates
{
    /// <summary>
    /// The groups, in the order the templates are listed in.
    /// </summary>
    public static readonly string[] Groups =
        ["Accounts", "Sales", "Purchase", "Stock", "GST"];

    /// <summary>
    /// Sorts (template, written index) pairs in three passes. The first pass sorts by where the
    /// template's group sits in Groups, so Accounts (0) comes before Sales (1). A group missing
    /// from Groups, or spelt with different case, gives IndexOf -1 and is mapped to int.MaxValue,
    /// which places it after every listed group. The second pass lifts the two book keys to the
    /// head of their group. The third pass uses the Select index to keep the remaining ties in
    /// written order. For example, Accounts is written as debtors-outstanding, expenses-by-month,
    /// cash-day-book, bank-book and comes out as cash-day-book, bank-book, debtors-outstanding,
    /// expenses-by-month.
    /// </summary>
    public static IReadOnlyList<ReportTemplateDto> All() =>
        Unsorted()
            .Select((t, i) => (t, i))
            .OrderBy(x => Array.IndexOf(Groups, x.t.Group) is var g && g >= 0 ? g : int.MaxValue)
            // Within its group the cash day book comes first and the bank book second.
            // Everything else keeps the order it was written in.
            .ThenBy(x => x.t.Key switch { "cash-day-book" => 0, "bank-book" => 1, _ => 2 })
            .ThenBy(x => x.i)
            .Select(x => x.t)
            .ToList();

    /// <summary>
    /// The written order here becomes the order within each group once All has sorted, except for
    /// cash-day-book and bank-book, so moving an entry here moves it in its group's list. Inside a
    /// definition the pieces point at one another by different names. A bracketed name in a formula
    /// matches another column's Label, a Sort key matches a column Id, and GroupBy and filter
    /// entries use field names as Field does. Renaming one therefore means updating the others.
    /// Ratio columns carry the "formula" total rather than "sum" because ratios do not add up
    /// across rows. Bills of 200 over 2 and 400 over 1 average 100 and 400, summing to 500, while
    /// 600 over 3 is 200.
    /// </summary>
    private static IReadOnlyList<ReportTemplateDto> Unsorted() => [
        T("Sales", "sales-by-customer", "Sales by customer",
            "Each customer's sales, tax and bill count, largest first.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("party", "Party", "Customer"),
                    C("bills", "Number", "Bills", "count"),
                    C("taxable", "Taxable", "Taxable value", "sum"),
                    C("tax", "Tax", "GST", "sum"),
                    C("amount", "Amount", "Sales amount", "sum"),
                    // A column born of a formula.
                    F("avgBill", "[Sales amount] / [Bills]", "Average bill", "money", "IN", "formula"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "in", Value = "Sales,PosInvoice" }],
                GroupBy = ["Party"],
                SummaryOnly = true,
                Sort = [new ReportSort { Key = "amount", Desc = true }],
            }),

        T("Sales", "item-wise-sales", "Item-wise sales with margin",
            "Quantity and value sold per item, with the margin over the purchase price.",
            new ReportDefinition
            {
                Source = "itemLines",
                Columns =
                [
                    C("item", "Item", "Item"),
                    C("group", "ItemGroup", "Group"),
                    C("qty", "Qty", "Qty sold", "sum"),
                    C("amount", "Amount", "Sales value", "sum"),
                    // A column the base item line does not have: what those goods cost.
                    F("cost", "[Qty sold] * PurchaseRate", "Cost (purchase price)", "money", "IN", "sum"),
                    // A formula on a formula column.
                    F("margin", "[Sales value] - [Cost (purchase price)]", "Margin", "money", "IN", "sum"),
                    F("marginPct", "PERCENT([Margin], [Sales value])", "Margin %", "percent", "0.00", "formula"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "in", Value = "Sales,PosInvoice" }],
                GroupBy = ["Item"],
                SummaryOnly = true,
                Sort = [new ReportSort { Key = "amount", Desc = true }],
            }),

        T("GST", "monthly-sales", "Monthly sales and GST",
            "Sales, CGST, SGST and IGST month by month.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("month", "MonthKey", "Month"),
                    C("taxable", "Taxable", "Taxable value", "sum"),
                    C("cgst", "CGST", "CGST", "sum"),
                    C("sgst", "SGST", "SGST", "sum"),
                    C("igst", "IGST", "IGST", "sum"),
                    C("amount", "Amount", "Total", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "in", Value = "Sales,PosInvoice" }],
                GroupBy = ["MonthKey"],
                SummaryOnly = true,
            }),

        T("Accounts", "debtors-outstanding", "Customer balances",
            "Closing balance of every customer (Sundry Debtors) that owes money.",
            new ReportDefinition
            {
                // What a customer owes is his closing balance — the same figure Balance
                // sheet shows as Sundry Debtors — not a sum over his bills, which would
                // miss an opening balance and every adjustment.
                Source = "ledgers",
                Columns =
                [
                    C("ledger", "Ledger", "Customer"),
                    C("phone", "Phone", "Phone"),
                    C("opening", "Opening", "Opening", "sum"),
                    C("debit", "Debit", "Billed", "sum"),
                    C("credit", "Credit", "Received", "sum"),
                    C("closing", "ClosingDebit", "Receivable", "sum"),
                ],
                Filters =
                [
                    new ReportFilter { Field = "Group", Op = "eq", Value = "Sundry Debtors" },
                    // A text matcher cannot say "a debit balance", so ask with a number:
                    // a receivable closes above zero, a payable below it.
                    new ReportFilter { Field = "Closing", Op = "gt", Value = "0" },
                ],
                Sort = [new ReportSort { Key = "closing", Desc = true }],
            }),

        T("Stock", "reorder", "Items to reorder",
            "Stock items whose closing quantity is below their reorder level.",
            new ReportDefinition
            {
                Source = "stockItems",
                Columns =
                [
                    C("item", "Item", "Item"),
                    C("group", "ItemGroup", "Group"),
                    C("unit", "Unit", "Unit"),
                    C("closing", "ClosingQty", "In stock"),
                    C("reorder", "ReorderLevel", "Reorder level"),
                    // The top-up worth raising a purchase for.
                    F("short", "[Reorder level] - [In stock]", "Short by", "qty", "0.###", "sum"),
                    // What that top-up costs at the rate the item is bought at.
                    F("value", "[Short by] * PurchaseRate", "Purchase value", "money", "IN", "sum"),
                ],
                Filters = [new ReportFilter { Field = "BelowReorder", Op = "eq", Value = "Yes" }],
                Sort = [new ReportSort { Key = "short", Desc = true }],
            }),

        T("GST", "hsn-sales", "HSN-wise sales",
            "Taxable value and GST per HSN code and rate.",
            new ReportDefinition
            {
                Source = "itemLines",
                Columns =
                [
                    C("hsn", "HSN", "HSN / SAC"),
                    C("rate", "GSTPercent", "GST %"),
                    C("qty", "Qty", "Quantity", "sum"),
                    C("amount", "Amount", "Taxable value", "sum"),
                    C("tax", "Tax", "GST", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "in", Value = "Sales,PosInvoice" }],
                GroupBy = ["HSN", "GSTPercent"],
                SummaryOnly = true,
            }),

        T("Sales", "discounts-given", "Discounts given",
            "Item and bill discounts on sales, per customer, with the discount as a % of the gross.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("party", "Party", "Customer"),
                    C("bills", "Number", "Bills", "count"),
                    C("gross", "Gross", "Gross value", "sum"),
                    C("itemDisc", "ItemDiscount", "Item discount", "sum"),
                    C("billDisc", "BillDiscount", "Bill discount", "sum"),
                    C("disc", "Discount", "Total discount", "sum"),
                    F("discPct", "PERCENT([Total discount], [Gross value])", "Discount %", "percent", "0.00", "formula"),
                ],
                Filters =
                [
                    new ReportFilter { Field = "Category", Op = "in", Value = "Sales,PosInvoice" },
                    // `notBlank` is not this: that tests whether the word is there, and
                    // "0.0" is a word that is.
                    new ReportFilter { Field = "Discount", Op = "gt", Value = "0" },
                ],
                GroupBy = ["Party"],
                SummaryOnly = true,
                Sort = [new ReportSort { Key = "disc", Desc = true }],
            }),

        T("Accounts", "expenses-by-month", "Expenses by month",
            "Every expense ledger's debits month by month (from the ledger postings).",
            new ReportDefinition
            {
                Source = "ledgerLines",
                Columns =
                [
                    C("group", "Group", "Group"),
                    C("ledger", "Ledger", "Ledger"),
                    C("month", "MonthKey", "Month"),
                    C("debit", "Debit", "Debit", "sum"),
                    C("credit", "Credit", "Credit", "sum"),
                    F("net", "[Debit] - [Credit]", "Net expense", "money", "IN", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Group", Op = "contains", Value = "Expenses" }],
                GroupBy = ["Ledger", "MonthKey"],
                SummaryOnly = true,
            }),

        T("Accounts", "cash-day-book", "Cash day book",
            "Every cash receipt and payment, day by day, with each day's totals.",
            new ReportDefinition
            {
                // The leaf lines, not the vouchers: a contra or journal moves cash too,
                // and filtering vouchers to a party group would hide every contra.
                Source = "ledgerLines",
                Columns =
                [
                    C("date", "Date", "Date"),
                    C("no", "Number", "Voucher no."),
                    C("type", "Type", "Type"),
                    C("party", "Party", "Party / particulars"),
                    C("narr", "Narration", "Narration"),
                    C("in", "Debit", "Receipts", "sum"),
                    C("out", "Credit", "Payments", "sum"),
                    F("net", "[Receipts] - [Payments]", "Net cash", "money", "IN", "sum"),
                ],
                // `contains`, not `eq`: a group whose name holds "Cash-in-Hand" but is
                // not exactly that is still where the cash lines belong.
                Filters = [new ReportFilter { Field = "Group", Op = "contains", Value = "Cash-in-Hand" }],
                GroupBy = ["Date"],
                Sort = [new ReportSort { Key = "date" }],
            }),

        T("Accounts", "bank-book", "Bank book",
            "Deposits and withdrawals of every bank account, by bank and date.",
            new ReportDefinition
            {
                Source = "ledgerLines",
                Columns =
                [
                    C("date", "Date", "Date"),
                    C("no", "Number", "Voucher no."),
                    C("type", "Type", "Type"),
                    C("party", "Party", "Party / particulars"),
                    C("ref", "Reference", "Cheque / reference"),
                    C("dep", "Debit", "Deposits", "sum"),
                    C("wd", "Credit", "Withdrawals", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Group", Op = "contains", Value = "Bank" }],
                GroupBy = ["Ledger"],
                Sort = [new ReportSort { Key = "date" }, new ReportSort { Key = "no" }],
            }),

        T("Accounts", "creditors-outstanding", "Supplier balances (payables)",
            "Closing balance of every supplier (Sundry Creditors) you owe, largest first.",
            new ReportDefinition
            {
                // From the same place as the customer balances, so the two reports
                // can never disagree about what is owed to whom.
                Source = "ledgers",
                Columns =
                [
                    C("ledger", "Ledger", "Supplier"),
                    C("phone", "Phone", "Phone"),
                    C("gstin", "GSTIN", "GSTIN"),
                    C("opening", "Opening", "Opening", "sum"),
                    C("billed", "Credit", "Purchases / bills", "sum"),
                    C("paid", "Debit", "Paid", "sum"),
                    C("payable", "ClosingCredit", "Payable", "sum"),
                ],
                Filters =
                [
                    new ReportFilter { Field = "Group", Op = "eq", Value = "Sundry Creditors" },
                    new ReportFilter { Field = "Closing", Op = "lt", Value = "0" },
                ],
                Sort = [new ReportSort { Key = "payable", Desc = true }],
            }),

        T("Accounts", "receipts-by-customer", "Receipts by customer",
            "Money received in the period from each customer, with the number of receipts.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("party", "Party", "Customer"),
                    C("count", "Number", "Receipts", "count"),
                    C("amount", "Amount", "Received", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "eq", Value = "Receipt" }],
                GroupBy = ["Party"],
                SummaryOnly = true,
                Sort = [new ReportSort { Key = "amount", Desc = true }],
            }),

        T("Accounts", "payments-by-party", "Payments by party",
            "Money paid in the period to each supplier or expense head.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("party", "Party", "Paid to"),
                    C("count", "Number", "Payments", "count"),
                    C("amount", "Amount", "Paid", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "eq", Value = "Payment" }],
                GroupBy = ["Party"],
                SummaryOnly = true,
                Sort = [new ReportSort { Key = "amount", Desc = true }],
            }),

        T("Sales", "sales-register", "Sales register (bill-wise)",
            "Every sales and POS bill with GSTIN, taxable value, CGST, SGST, IGST and total.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("date", "Date", "Date"), C("no", "Number", "Bill no."), C("party", "Party", "Customer"),
                    C("gstin", "PartyGSTIN", "GSTIN"), C("taxable", "Taxable", "Taxable", "sum"),
                    C("cgst", "CGST", "CGST", "sum"), C("sgst", "SGST", "SGST", "sum"),
                    C("igst", "IGST", "IGST", "sum"), C("amount", "Amount", "Bill amount", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "in", Value = "Sales,PosInvoice" }],
                Sort = [new ReportSort { Key = "date" }, new ReportSort { Key = "no" }],
            }),

        T("Sales", "top-customers", "Top 10 customers",
            "The ten customers who bought the most in the period.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("party", "Party", "Customer"),
                    C("bills", "Number", "Bills", "count"),
                    C("amount", "Amount", "Sales", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "in", Value = "Sales,PosInvoice" }],
                GroupBy = ["Party"],
                SummaryOnly = true,
                Sort = [new ReportSort { Key = "amount", Desc = true }],
                Top = 10,
            }),

        T("Sales", "top-items", "Top 20 selling items",
            "The twenty items with the highest sales value, with quantity sold.",
            new ReportDefinition
            {
                Source = "itemLines",
                Columns =
                [
                    C("item", "Item", "Item"),
                    C("group", "ItemGroup", "Group"),
                    C("qty", "Qty", "Qty sold", "sum"),
                    C("amount", "Amount", "Sales value", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "in", Value = "Sales,PosInvoice" }],
                GroupBy = ["Item"],
                SummaryOnly = true,
                Sort = [new ReportSort { Key = "amount", Desc = true }],
                Top = 20,
            }),

        T("Sales", "daily-sales", "Daily sales summary",
            "Bills, taxable value, GST and total sales for each day.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("date", "Date", "Date"),
                    C("bills", "Number", "Bills", "count"),
                    C("taxable", "Taxable", "Taxable", "sum"), C("tax", "Tax", "GST", "sum"),
                    C("amount", "Amount", "Sales", "sum"),
                    F("avg", "[Sales] / [Bills]", "Average bill", "money", "IN", "formula"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "in", Value = "Sales,PosInvoice" }],
                GroupBy = ["Date"],
                SummaryOnly = true,
                Sort = [new ReportSort { Key = "date" }],
            }),

        T("Sales", "salesman-sales", "Salesman-wise sales",
            "Sales, bills and average bill of each salesman.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("salesman", "Salesman", "Salesman"),
                    C("bills", "Number", "Bills", "count"), C("amount", "Amount", "Sales", "sum"),
                    F("avg", "[Sales] / [Bills]", "Average bill", "money", "IN", "formula"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "in", Value = "Sales,PosInvoice" }],
                GroupBy = ["Salesman"],
                SummaryOnly = true,
                Sort = [new ReportSort { Key = "amount", Desc = true }],
            }),

        T("Purchase", "top-suppliers", "Top 10 suppliers",
            "The ten suppliers you bought the most from in the period, with bills and GST.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("party", "Party", "Supplier"),
                    C("bills", "Number", "Bills", "count"),
                    C("taxable", "Taxable", "Taxable value", "sum"), C("tax", "Tax", "GST (input)", "sum"),
                    C("amount", "Amount", "Purchases", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "eq", Value = "Purchase" }],
                GroupBy = ["Party"],
                SummaryOnly = true,
                Sort = [new ReportSort { Key = "amount", Desc = true }],
                Top = 10,
            }),

        T("Purchase", "purchase-register", "Purchase register (bill-wise)",
            "Every purchase bill with supplier GSTIN, invoice reference, taxable value and input GST.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("date", "Date", "Date"), C("no", "Number", "Voucher no."),
                    C("ref", "Reference", "Supplier invoice"), C("party", "Party", "Supplier"),
                    C("gstin", "PartyGSTIN", "GSTIN"), C("taxable", "Taxable", "Taxable", "sum"),
                    C("cgst", "CGST", "CGST", "sum"), C("sgst", "SGST", "SGST", "sum"),
                    C("igst", "IGST", "IGST", "sum"), C("amount", "Amount", "Bill amount", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "eq", Value = "Purchase" }],
                Sort = [new ReportSort { Key = "date" }, new ReportSort { Key = "no" }],
            }),

        T("Purchase", "item-wise-purchase", "Item-wise purchases",
            "Quantity, value and average purchase rate of every item bought.",
            new ReportDefinition
            {
                Source = "itemLines",
                Columns =
                [
                    C("item", "Item", "Item"), C("group", "ItemGroup", "Group"),
                    C("qty", "Qty", "Qty bought", "sum"), C("amount", "Amount", "Purchase value", "sum"),
                    F("avgRate", "[Purchase value] / [Qty bought]", "Average rate", "money", "IN", "formula"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "eq", Value = "Purchase" }],
                GroupBy = ["Item"],
                SummaryOnly = true,
                Sort = [new ReportSort { Key = "amount", Desc = true }],
            }),

        T("Stock", "stock-valuation", "Stock valuation by group",
            "Closing quantity, rate and value of every item in stock, with each group's total.",
            new ReportDefinition
            {
                Source = "stockItems",
                Columns =
                [
                    C("item", "Item", "Item"), C("unit", "Unit", "Unit"),
                    C("qty", "ClosingQty", "Closing qty", "sum"), C("rate", "ClosingRate", "Rate"),
                    C("value", "ClosingValue", "Closing value", "sum"), C("mrp", "MRP", "MRP"),
                ],
                Filters = [new ReportFilter { Field = "ClosingQty", Op = "ne", Value = "0" }],
                GroupBy = ["ItemGroup"],
                Sort = [new ReportSort { Key = "item" }],
            }),

        T("Stock", "non-moving", "Non-moving items",
            "Items in stock that did not sell at all in the period, with the money held in them.",
            new ReportDefinition
            {
                Source = "stockItems",
                Columns =
                [
                    C("item", "Item", "Item"), C("group", "ItemGroup", "Group"),
                    C("qty", "ClosingQty", "In stock", "sum"), C("value", "ClosingValue", "Stock value", "sum"),
                ],
                Filters = [new ReportFilter { Field = "OutwardQty", Op = "eq", Value = "0" },
                           new ReportFilter { Field = "ClosingQty", Op = "gt", Value = "0" }],
                Sort = [new ReportSort { Key = "value", Desc = true }],
            }),

        T("Stock", "stock-movement", "Stock movement summary",
            "Opening, inward, outward and closing quantity and value of every item.",
            new ReportDefinition
            {
                Source = "stockItems",
                Columns =
                [
                    C("item", "Item", "Item"), C("open", "OpeningQty", "Opening", "sum"),
                    C("in", "InwardQty", "Inward", "sum"), C("out", "OutwardQty", "Outward", "sum"),
                    C("close", "ClosingQty", "Closing", "sum"), C("value", "ClosingValue", "Closing value", "sum"),
                ],
                GroupBy = ["ItemGroup"],
                Sort = [new ReportSort { Key = "item" }],
            }),

        T("GST", "monthly-purchase-gst", "Monthly purchases and input GST",
            "Purchases with CGST, SGST and IGST (input tax credit) month by month.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("month", "MonthKey", "Month"), C("taxable", "Taxable", "Taxable value", "sum"),
                    C("cgst", "CGST", "CGST", "sum"), C("sgst", "SGST", "SGST", "sum"),
                    C("igst", "IGST", "IGST", "sum"), C("amount", "Amount", "Total", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "eq", Value = "Purchase" }],
                GroupBy = ["MonthKey"],
                SummaryOnly = true,
            }),

        T("GST", "b2b-sales", "B2B sales (registered customers)",
            "Sales bills to customers with a GSTIN - the B2B part of GSTR-1.",
            new ReportDefinition
            {
                Source = "vouchers",
                Columns =
                [
                    C("gstin", "PartyGSTIN", "GSTIN"), C("party", "Party", "Customer"),
                    C("date", "Date", "Date"), C("no", "Number", "Invoice no."),
                    C("state", "PartyState", "Place of supply"),
                    C("taxable", "Taxable", "Taxable", "sum"), C("tax", "Tax", "GST", "sum"),
                    C("amount", "Amount", "Invoice value", "sum"),
                ],
                Filters = [new ReportFilter { Field = "Category", Op = "in", Value = "Sales,PosInvoice" },
                           new ReportFilter { Field = "PartyGSTIN", Op = "notBlank" }],
                Sort = [new ReportSort { Key = "gstin" }, new ReportSort { Key = "date" }],
            }),
    ];

    /// <summary>
    /// Wraps one template for the library. T takes the group first, which is why each entry in
    /// Unsorted opens with its group, while the DTO constructor takes key, name, description, the
    /// definition's ToJson result and then the group last. Keep that mapping when adding a
    /// parameter. The DTO holds only what ToJson returns, not the ReportDefinition object. The
    /// group string must match an entry in Groups exactly, or All lists the template after every
    /// known group. The key is the value All compares against cash-day-book and bank-book.
    /// </summary>
    private static ReportTemplateDto T(string group, string key, string name, string description, ReportDefinition def) =>
        new(key, name, description, def.ToJson(), group);

    /// <summary>
    /// Makes a column bound directly to a field. Only Id, Field, Label and Total are set, so every
    /// other ReportColumn property keeps its default. Total defaults to "none", and the templates
    /// pass "sum" or "count" where a total is wanted. Every count column here binds to Number and
    /// is labelled Bills, Receipts or Payments. The Id is what Sort keys refer to, and the Label is
    /// what other columns' formulas put in brackets.
    /// </summary>
    private static ReportColumn C(string id, string field, string label, string total = "none") =>
        new() { Id = id, Field = field, Label = label, Total = total };

    /// <summary>
    /// Makes a computed column. Formula is set in place of Field, which keeps its default. In these
    /// templates Type is money, percent or qty, and Format is paired with it: "IN" for money,
    /// "0.00" for percent and "0.###" for qty. Total is "sum" for differences and products such as
    /// Margin, Cost and Short by, and "formula" for ratios such as average bill and Margin %.
    /// Hidden defaults to false, and no template passes it, so every formula column here is built
    /// with Hidden false.
    /// </summary>
    private static ReportColumn F(string id, string formula, string label, string type, string format, string total, bool hidden = false) =>
        new() { Id = id, Formula = formula, Label = label, Type = type, Format = format, Total = total, Hidden = hidden };
}

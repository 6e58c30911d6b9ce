/*
 * Publishes the fixed list of report sources with their field definitions and turns a source key
 * plus company and period into a list of case-insensitive dictionaries, one per row. Catalog
 * builds the source list from the static field lists, and FieldsOf searches it. Each field's
 * display format comes from its type through F and DefaultFormat. LoadAsync chooses a loader by
 * source key; date-based rows get their period columns from AddPeriod. FromReportingAsync runs a
 * MediatR query and turns a null result into an empty list, while SalesPeople loads a company's
 * salesman and route names once so each row can look them up in memory.
 */
using System.Globalization;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Reports;

/// <summary>
/// The catalogue of data sources a Report Designer report can be built from, and the
/// loader that materialises one source's rows for a company and period.
///
/// Sources have five shapes, all exposed as flat dictionaries keyed by field key so a
/// report of any source runs through the same two engines (web / Android):
///   - <b>vouchers</b>    — one row per posted voucher in the period (receivables,
///                          payables, cash/bank, GST);
///   - <b>itemLines</b>   — one row per item line of every posted voucher in the period
///                          (sales/purchase by item, GST-by-item, top items);
///   - <b>ledgerLines</b> — one row per ledger line of every posted voucher in the period
///                          (expense, income or party analysis by month);
///   - <b>ledgers</b>     — one row per ledger with period movements and the balance as at
///                          the period end (Day Book, ledger reports, receivables);
///   - <b>stockItems</b>  — one row per stock item with the period's movement (Stock
///                          Summary, Low Stock, Inventory Valuation).
/// Field keys are PascalCase; <see cref="ReportFieldDto.Format"/> marks amount, quantity,
/// percentage and date fields for the two renderers.
/// </summary>
public sealed partial class ReportSourceData
{
    /// <summary>
    /// Safety cap on rows read per source. Vouchers / item lines / ledger lines run over a
    /// date range, so their row count is bounded by the period size; the cap protects the
    /// worst case (a multi-year period on a busy company) from reading unbounded.
    /// </summary>
    public const int MaxSourceRows = 200_000;

    readonly IApplicationDbContext _db;
    /// <summary>
    /// MediatR sender that FromReportingAsync uses to dispatch reporting queries and read back
    /// their row lists.
    /// </summary>
    readonly ISender _sender;

    /// <summary>
    /// Only stores the two dependencies; nothing is queried until LoadAsync is called.
    /// </summary>
    public ReportSourceData(IApplicationDbContext db, ISender sender)
    {
        _db = db;
        _sender = sender;
    }

    /// <summary>
    /// Shared leading columns of the three line-level sources. The keys must stay identical to
    /// those AddPeriod writes, or the designer offers fields the rows never contain. The field must
    /// stay declared above the lists that concatenate it, because static initializers run in
    /// textual order and a later declaration would still be null when those lists are built.
    /// </summary>
    static readonly IReadOnlyList<ReportFieldDto> PeriodFields =
    [
        F("Date", "Date", "Voucher", "date"),
        F("MonthKey", "Month (2026-04)", "Period", "text"),
        F("Month", "Month (Apr 2026)", "Period", "text"),
        F("Year", "Year", "Period", "number"),
        F("FinancialYear", "Financial year (2026-27)", "Period", "text"),
        F("Quarter", "Quarter (Q1 Apr-Jun)", "Period", "text"),
        F("Weekday", "Day of week", "Period", "text"),
    ];

    /// <summary>
    /// PeriodFields followed by the voucher columns. Concat is materialised once with ToList when
    /// the type initialises, so every Catalog call reuses the same list instance. The order here is
    /// the order the fields are listed.
    /// </summary>
    static readonly IReadOnlyList<ReportFieldDto> VoucherFields =
        PeriodFields.Concat(
        [
            F("Number", "Voucher no.", "Voucher", "text"),
            F("Type", "Voucher type", "Voucher", "text"),
            F("Category", "Voucher category", "Voucher", "text"),
            F("Reference", "Reference", "Voucher", "text"),
            F("Narration", "Narration", "Voucher", "text"),
            F("Party", "Party", "Party", "text"),
            F("PartyGSTIN", "Party GSTIN", "Party", "text"),
            F("PartyState", "Party state", "Party", "text"),
            F("Interstate", "Interstate (IGST)", "Party", "text"),
            F("PartyGroup", "Party group", "Party", "text"),
            F("Salesman", "Salesman", "Party", "text"),
            F("Route", "Route", "Party", "text"),
            F("CreditDays", "Credit days", "Party", "number"),
            F("DueDate", "Due date", "Party", "date"),
            F("Cashier", "Cashier", "Voucher", "text"),
            F("Vehicle", "Vehicle no.", "Voucher", "text"),
            F("Items", "Number of item lines", "Amounts", "number"),
            F("Qty", "Total quantity", "Amounts", "qty"),
            F("Gross", "Gross value (qty x rate)", "Amounts", "money"),
            F("ItemDiscount", "Item discount", "Amounts", "money"),
            F("BillDiscount", "Bill discount (discount ledger)", "Amounts", "money"),
            F("Discount", "Total discount", "Amounts", "money"),
            F("Taxable", "Taxable value", "Amounts", "money"),
            F("CGST", "CGST", "Amounts", "money"),
            F("SGST", "SGST", "Amounts", "money"),
            F("IGST", "IGST", "Amounts", "money"),
            F("Cess", "Cess", "Amounts", "money"),
            F("Tax", "Total tax", "Amounts", "money"),
            F("OtherCharges", "Other charges (freight, packing, TCS ...)", "Amounts", "money"),
            F("TdsTcs", "TDS / TCS", "Amounts", "money"),
            F("RoundOff", "Round off", "Amounts", "money"),
            F("Amount", "Voucher amount", "Amounts", "money"),
        ]).ToList();

    /// <summary>
    /// Reuses the voucher keys Number to Route under the same names, so a field reads the same
    /// across sources. Here Amount is the taxable line value, and AmountWithTax carries the
    /// GST-inclusive figure.
    /// </summary>
    static readonly IReadOnlyList<ReportFieldDto> ItemLineFields =
        PeriodFields.Concat(
        [
            F("Number", "Voucher no.", "Voucher", "text"),
            F("Type", "Voucher type", "Voucher", "text"),
            F("Category", "Voucher category", "Voucher", "text"),
            F("Reference", "Reference", "Voucher", "text"),
            F("Party", "Party", "Party", "text"),
            F("PartyGSTIN", "Party GSTIN", "Party", "text"),
            F("PartyState", "Party state", "Party", "text"),
            F("Salesman", "Salesman", "Party", "text"),
            F("Route", "Route", "Party", "text"),
            F("Item", "Item", "Item", "text"),
            F("ItemCode", "Item code", "Item", "text"),
            F("ItemGroup", "Item group", "Item", "text"),
            F("ItemCategory", "Item category", "Item", "text"),
            F("HSN", "HSN / SAC", "Item", "text"),
            F("Unit", "Unit", "Item", "text"),
            F("Direction", "Inward / Outward", "Item", "text"),
            F("IsFree", "Free quantity line", "Item", "text"),
            F("LineNarration", "Line narration", "Item", "text"),
            F("Qty", "Quantity", "Amounts", "qty"),
            F("Rate", "Rate", "Amounts", "money"),
            F("Gross", "Gross (qty x rate)", "Amounts", "money"),
            F("DiscountPercent", "Discount %", "Amounts", "percent"),
            F("Discount", "Discount", "Amounts", "money"),
            F("NetRate", "Rate after discount", "Amounts", "money"),
            F("Amount", "Amount (taxable)", "Amounts", "money"),
            F("GSTPercent", "GST %", "Amounts", "percent"),
            F("Tax", "GST amount", "Amounts", "money"),
            F("AmountWithTax", "Amount incl. GST", "Amounts", "money"),
            F("MRP", "MRP", "Item", "money"),
            F("SalesRate", "Item selling price", "Item", "money"),
            F("PurchaseRate", "Item purchase price", "Item", "money"),
        ]).ToList();

    /// <summary>
    /// Has no PeriodFields prefix because a row is a ledger, not a dated line. Opening and Closing
    /// are signed, debit positive and credit negative. ClosingDebit, ClosingCredit, Balance and
    /// DrCr split the same closing figure into unsigned parts.
    /// </summary>
    static readonly IReadOnlyList<ReportFieldDto> LedgerFields =
    [
        F("Ledger", "Ledger", "Ledger", "text"),
        F("Group", "Group", "Ledger", "text"),
        F("GSTIN", "GSTIN", "Ledger", "text"),
        F("State", "State", "Ledger", "text"),
        F("Phone", "Phone", "Ledger", "text"),
        F("CreditLimit", "Credit limit", "Ledger", "money"),
        F("CreditDays", "Credit days", "Ledger", "number"),
        F("Alias", "Alias", "Ledger", "text"),
        F("PAN", "PAN", "Ledger", "text"),
        F("Email", "E-mail", "Ledger", "text"),
        F("Address", "Address", "Ledger", "text"),
        F("PinCode", "PIN code", "Ledger", "text"),
        F("ContactPerson", "Contact person", "Ledger", "text"),
        F("Salesman", "Salesman", "Ledger", "text"),
        F("Route", "Route", "Ledger", "text"),
        F("Opening", "Opening (Dr +, Cr -)", "Balances", "money"),
        F("Debit", "Debits in period", "Balances", "money"),
        F("Credit", "Credits in period", "Balances", "money"),
        F("Closing", "Closing (Dr +, Cr -)", "Balances", "money"),
        F("ClosingDebit", "Closing debit", "Balances", "money"),
        F("ClosingCredit", "Closing credit", "Balances", "money"),
        F("Balance", "Closing balance (amount)", "Balances", "money"),
        F("DrCr", "Dr / Cr", "Balances", "text"),
    ];

    /// <summary>
    /// Also has no period prefix: one row per stock item, with quantity and value pairs for
    /// opening, inward, outward and closing. ClosingRate is labelled as value divided by quantity.
    /// </summary>
    static readonly IReadOnlyList<ReportFieldDto> StockFields =
    [
        F("Item", "Item", "Item", "text"),
        F("ItemCode", "Item code", "Item", "text"),
        F("ItemGroup", "Item group", "Item", "text"),
        F("ItemCategory", "Item category", "Item", "text"),
        F("Unit", "Unit", "Item", "text"),
        F("HSN", "HSN / SAC", "Item", "text"),
        F("GSTPercent", "GST %", "Item", "percent"),
        F("SalesRate", "Selling price", "Item", "money"),
        F("PurchaseRate", "Purchase price", "Item", "money"),
        F("MRP", "MRP", "Item", "money"),
        F("ReorderLevel", "Reorder level", "Item", "qty"),
        F("Alias", "Alias", "Item", "text"),
        F("Barcode", "Barcode", "Item", "text"),
        F("Description", "Description", "Item", "text"),
        F("OpeningQty", "Opening quantity", "Stock", "qty"),
        F("OpeningValue", "Opening value", "Stock", "money"),
        F("InwardQty", "Inward quantity", "Stock", "qty"),
        F("InwardValue", "Inward value", "Stock", "money"),
        F("OutwardQty", "Outward quantity", "Stock", "qty"),
        F("OutwardValue", "Outward value", "Stock", "money"),
        F("ClosingQty", "Closing quantity", "Stock", "qty"),
        F("ClosingValue", "Closing value", "Stock", "money"),
        F("ClosingRate", "Closing rate (value / qty)", "Stock", "money"),
        F("BelowReorder", "Below reorder level", "Stock", "text"),
    ];

    /// <summary>
    /// Line-level ledger postings. Debit and Credit are separate columns, and Amount folds them
    /// into one signed figure, debit positive and credit negative, so a sum over Amount nets the
    /// lines.
    /// </summary>
    static readonly IReadOnlyList<ReportFieldDto> LedgerLineFields =
        PeriodFields.Concat(
        [
            F("Number", "Voucher no.", "Voucher", "text"),
            F("Type", "Voucher type", "Voucher", "text"),
            F("Category", "Voucher category", "Voucher", "text"),
            F("Reference", "Reference", "Voucher", "text"),
            F("Narration", "Narration", "Voucher", "text"),
            F("Party", "Voucher party", "Voucher", "text"),
            F("Ledger", "Ledger", "Ledger", "text"),
            F("Group", "Group", "Ledger", "text"),
            F("LineNarration", "Line narration", "Ledger", "text"),
            F("DrCr", "Dr / Cr", "Amounts", "text"),
            F("Debit", "Debit", "Amounts", "money"),
            F("Credit", "Credit", "Amounts", "money"),
            F("Amount", "Amount (Dr +, Cr -)", "Amounts", "money"),
        ]).ToList();

    /// <summary>The report sources the designer offers (wire shape — field lists, no rows).</summary>
    public static IReadOnlyList<ReportSourceDto> Catalog() =>
    [
        new("vouchers", "Vouchers (bills and entries)",
            "One row per posted voucher in the period: party, taxable value, CGST / SGST / IGST, total.",
            VoucherFields, UsesDateRange: true),
        new("itemLines", "Item lines (sales and purchases by item)",
            "One row per item line of every posted voucher in the period: item, group, HSN, quantity, rate, amount, tax.",
            ItemLineFields, UsesDateRange: true),
        new("ledgerLines", "Ledger postings (every Dr / Cr line)",
            "One row per ledger line of every posted voucher in the period: ledger, group, debit, credit - for expense, income or party analysis by month.",
            LedgerLineFields, UsesDateRange: true),
        new("ledgers", "Ledger balances",
            "One row per ledger: opening, debits and credits in the period, closing balance (as in the Trial Balance).",
            LedgerFields, UsesDateRange: true),
        new("stockItems", "Stock items",
            "One row per stock item: opening, inward, outward and closing quantity and value in the period (as in Stock Movement).",
            StockFields, UsesDateRange: true),
    ];

    /// <summary>Returns the field set of a named source; throws on an unknown one.</summary>
    public static IReadOnlyList<ReportFieldDto> FieldsOf(string source)
    {
        // Catalog builds a fresh list on each call, and the key is compared ordinally, ignoring
        // case, so "ItemLines" finds "itemLines". When nothing matches, FirstOrDefault gives null,
        // the ?. short-circuits to null and the ?? throws ReportDesignException.
        return Catalog().FirstOrDefault(s => s.Key.Equals(source, StringComparison.OrdinalIgnoreCase))?.Fields
            ?? throw new ReportDesignException($"Unknown report source \"{source}\".");
    }

    /// <summary>
    /// Shorthand that fills the format from the type through DefaultFormat, so the field lists only
    /// state key, label, group and type. For example, F("Qty", ..., "qty") gets "0.###".
    /// </summary>
    static ReportFieldDto F(string key, string label, string group, string type) =>
        new(key, label, group, type, DefaultFormat(type));

    /// <summary>
    /// Maps a field type to its renderer format: "qty" keeps up to three decimals, "percent" and
    /// "number" up to two, and "date" is day-month-year. "text" and any unrecognised type fall to
    /// the discard arm and return null, meaning no format.
    /// </summary>
    public static string? DefaultFormat(string type) => type switch
    {
        "money" => "IN",
        "qty" => "0.###",
        "percent" => "0.##",
        "date" => "dd-MM-yyyy",
        "number" => "0.##",
        _ => null,
    };

    /// <summary>Loads one source's rows for a company and period.</summary>
    public async Task<List<Dictionary<string, object?>>> LoadAsync(
        string source, Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct)
    {
        // Source keys are matched exactly here, with an ordinary case-sensitive switch, and an
        // unknown key throws the same exception as FieldsOf. The "ledgers" result is null-forgiven
        // with ! only to fit the list return type; that adds no runtime check.
        return source switch
        {
            "vouchers" => await VouchersAsync(companyId, fromDate, toDate, ct),
            "itemLines" => await VoucherItemsAsync(companyId, fromDate, toDate, ct),
            "ledgerLines" => await VoucherLedgerLinesAsync(companyId, fromDate, toDate, ct),
            "ledgers" => (await TrialBalanceAsync(companyId, toDate, fromDate, ct))!,
            "stockItems" => await BuildRowsAsync(companyId, fromDate, toDate, ct),
            _ => throw new ReportDesignException($"Unknown report source \"{source}\".")
        };
    }

    /// <summary>The period columns (dates, months, years, quarters) shared by the date-range sources.</summary>
    static void AddPeriod(Dictionary<string, object?> r, DateOnly d)
    {
        // Stored as a DateOnly object rather than text, so the "date" type and its dd-MM-yyyy
        // format apply at render time.
        r["Date"] = d;
        // Invariant culture keeps month abbreviations in English whatever the server culture is.
        // 2026-04-15 gives "2026-04" and "Apr 2026"; only the first sorts chronologically as text.
        r["MonthKey"] = d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        r["Month"] = d.ToString("MMM yyyy", CultureInfo.InvariantCulture);
        // Cast to decimal, so the row holds a decimal rather than an int for this "number" field.
        r["Year"] = (decimal)d.Year;
        // Financial years start in April: 2026-04-15 gives fyStart 2026, so the value is
        // "2026-27", while 2026-03-31 gives 2025, so "2025-26". The % 100 with the 00 format keeps
        // two digits, so 2099 gives "2099-00".
        var fyStart = d.Month >= 4 ? d.Year : d.Year - 1;
        r["FinancialYear"] = $"{fyStart}-{(fyStart + 1) % 100:00}";
        // Quarters follow the April-based financial year. January to March match none of the
        // ranges and fall to the discard arm as Q4.
        r["Quarter"] = d.Month switch
        {
            >= 4 and <= 6 => "Q1 Apr-Jun",
            >= 7 and <= 9 => "Q2 Jul-Sep",
            >= 10 and <= 12 => "Q3 Oct-Dec",
            _ => "Q4 Jan-Mar",
        };
        // Enum name of the day, for example "Wednesday"; it does not depend on culture.
        r["Weekday"] = d.DayOfWeek.ToString();
    }

    /// <summary>
    /// Rows ignore key case, so a lookup of "amount" finds "Amount", and assigning a differently
    /// cased key overwrites the same entry instead of adding a second one.
    /// </summary>
    static Dictionary<string, object?> Row() =>
        new(StringComparer.OrdinalIgnoreCase);

    async Task<List<Dictionary<string, object?>>> FromReportingAsync(
        IRequest<ReportingResult<List<Dictionary<string, object?>>>> query, CancellationToken ct)
    {
        // Sends the query through MediatR. When the result's Value is null, an empty list is
        // returned, so callers get no rows rather than null.
        var result = await _sender.Send(query, ct);
        return result.Value ?? [];
    }

    /// <summary>Salesman and sales-route names of a company, loaded once for a report.</summary>
    sealed class SalesPeople
    {
        /// <summary>
        /// Salesman master names keyed by id. In SalesmanAndRoute, a known executive id yields the
        /// master name; otherwise the trimmed typed name is used, or null if it is blank. The route
        /// comes only from _routes, and an unknown or missing route id gives null.
        /// </summary>
        private readonly Dictionary<Guid, string> _salesmen;
        private readonly Dictionary<Guid, string> _routes;

        private SalesPeople(Dictionary<Guid, string> salesmen, Dictionary<Guid, string> routes)
            => (_salesmen, _routes) = (salesmen, routes);

        /// <summary>
        /// Two read-only queries, without change tracking, both filtered to the company and built
        /// into id-to-name maps. After this single load, every row's lookup stays in memory and
        /// does not touch the database.
        /// </summary>
        public static async Task<SalesPeople> LoadAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct) =>
            new(await db.Salesmen.AsNoTracking().Where(s => s.CompanyId == companyId).ToDictionaryAsync(s => s.Id, s => s.Name, ct),
                await db.SalesRoutes.AsNoTracking().Where(r => r.CompanyId == companyId).ToDictionaryAsync(r => r.Id, r => r.Name, ct));

        /// <summary>The salesman master's name wins over the name typed on the ledger.</summary>
        public (string? Salesman, string? Route) SalesmanAndRoute(Guid? executiveId, string? executiveName, Guid? routeId) =>
            (executiveId is { } e && _salesmen.TryGetValue(e, out var s) ? s : string.IsNullOrWhiteSpace(executiveName) ? null : executiveName.Trim(),
             routeId is { } r && _routes.TryGetValue(r, out var route) ? route : null);
    }

    /// <summary>
    /// Party attributes gathered for a row. The members line up with the Party, PartyGSTIN,
    /// PartyState, PartyGroup, Salesman, Route and CreditDays columns of the voucher source, and as
    /// a positional record it compares by value.
    /// </summary>
    sealed record PartyInfo(
        string Name, string? Gstin, string? State, string? Group,
        string? Salesman, string? Route, int? CreditDays);
}

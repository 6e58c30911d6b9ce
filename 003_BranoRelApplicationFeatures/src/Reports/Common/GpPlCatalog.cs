/*
 * Defines the string keys for each head of the GP & P&L report, the seven part names in print
 * order, and the ordered list of items that gives each head its label, part, default note and
 * position. Small predicates sort keys into percent rows, heads broken down beneath, and the parts
 * that make up Exclusive Cost and Group Cost, each by matching fixed constants. LegacyHeads links
 * four heads to the older keys they cover, and those older keys are also declared here. All
 * members are static, either constants or static readonly fields, so every caller shares one copy.
 */
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// The maintained list of heads the GP &amp; P&amp;L report's table prints, one row for each head,
/// grouped into the parts listed in <see cref="Parts"/>. Each item carries its printed label, its
/// part, its default note and its position; this list is the default every company starts from.
/// </summary>
public static class GpPlCatalog
{
    // ---- heads ----
    public const string TotalSales = "TotalSales";
    /// <summary>
    /// Primary Sales is the divisor for both rows of the seventh part: TOTAL GP % is item 8 over
    /// item 2 and NP % is item 14 over item 2, each times 100.
    /// </summary>
    public const string PrimarySales = "PrimarySales";
    public const string Purchases = "Purchases";
    public const string OpeningStock = "OpeningStock";
    /// <summary>
    /// Direct Expenses is one of the four heads HasBreakdown accepts, and LegacyHeads maps it to
    /// the older DirectLabour key.
    /// </summary>
    public const string DirectExpenses = "DirectExpenses";
    public const string ClosingStock = "ClosingStock";
    /// <summary>
    /// One of the three keys IsPercentRow accepts; its value is held separately under GpMcValue.
    /// </summary>
    public const string GpPercent = "GpPercent";
    /// <summary>Part 1 item 7B - the value behind the GP (MC) percentage: sales less the Material Cost of what was sold.</summary>
    public const string GpMcValue = "GpMcValue";
    /// <summary>
    /// The note picks between two formulas. With valued closing stock and no Item Group filter it
    /// is 1 + 6 - 4 - 3 - 5; otherwise it is 7B less 5.
    /// </summary>
    public const string GrossProfit = "GrossProfit";
    public const string OtherIncome = "OtherIncome";
    public const string AllOtherExpense = "AllOtherExpense";
    /// <summary>
    /// Its note says "Total of 10", and IsExclusiveCostComponent accepts only AllOtherExpense, so
    /// All Other Expenses is the only part of this total.
    /// </summary>
    public const string ExclusiveCost = "ExclusiveCost";
    /// <summary>
    /// IsGroupCostComponent accepts this key itself, so the head counts as its own part.
    /// HasBreakdown lists it beneath, and LegacyHeads maps it to the three sub-head keys below.
    /// </summary>
    public const string GroupCost = "GroupCost";
    public const string Reserve = "Reserve";
    /// <summary>
    /// LegacyHeads maps this head to Depreciation, which it also lists under AllOtherExpense, so
    /// one older key feeds two heads.
    /// </summary>
    public const string DepreciationAddBack = "DepreciationAddBack";
    public const string NetProfit = "NetProfit";
    public const string RepaymentPaid = "RepaymentPaid";
    public const string IncomeTaxPaid = "IncomeTaxPaid";
    /// <summary>
    /// Worked example with the note's formula: net profit 100, reserve 10, depreciation 20,
    /// repayment 30 and tax 5 give 100 + 10 + 20 - 30 - 5 = 95.
    /// </summary>
    public const string NetEffect = "NetEffect";
    public const string TotalGpPercent = "TotalGpPercent";
    public const string NpPercent = "NpPercent";

    // ---- classifications referenced by name ----
    public const string DirectLabour = "DirectLabour";
    /// <summary>
    /// Depreciation and IncomeTaxProvision are not items of the list below. They appear only as
    /// older keys inside LegacyHeads.
    /// </summary>
    public const string Depreciation = "Depreciation";
    public const string IncomeTaxProvision = "IncomeTaxProvision";
    // ---- the Group Cost sub-head keys ----
    public const string GroupExpenses = "GroupExpenses";
    /// <summary>
    /// These three keys together make up the LegacyHeads entry for GroupCost.
    /// </summary>
    public const string GroupSalary = "GroupSalary";
    public const string ManagementSalary = "ManagementSalary";

    /// <summary>
    /// The `is ... or` pattern compares each constant with exact, case-sensitive equality. A null
    /// key matches none of them and returns false without throwing; the other predicates below work
    /// the same way.
    /// </summary>
    public static bool IsPercentRow(string key) =>
        key is GpPercent or TotalGpPercent or NpPercent;

    /// <summary>Heads whose amount is broken down by group and ledger beneath the head: Direct Expenses,
    /// Other Income, All Other Expenses and Group Cost.</summary>
    public static bool HasBreakdown(string key) =>
        key is DirectExpenses or OtherIncome or AllOtherExpense or GroupCost;

    /// <summary>The items that compose Exclusive Cost - All Other Expenses.</summary>
    public static bool IsExclusiveCostComponent(string key) =>
        key is AllOtherExpense;

    /// <summary>The items that compose Group Cost - the Group Cost head itself.</summary>
    public static bool IsGroupCostComponent(string key) =>
        key is GroupCost;

    // ---- the part names, also their ORDER ----

    public static readonly IReadOnlyList<string> Parts =
    [
        "FirstPart",
        "SecondPart",
        "ThirdPart",
        "FourthPart",
        "FifthPart",
        "SixthPart",
        "SeventhPart",
    ];

    /// <summary>
    /// Heads and the older keys they cover.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> LegacyHeads =
        new Dictionary<string, string[]>
        {
            [DirectExpenses] = [DirectLabour],
            [AllOtherExpense] = [Depreciation, IncomeTaxProvision],
            [DepreciationAddBack] = [Depreciation],
            [GroupCost] = [GroupExpenses, GroupSalary, ManagementSalary],
        };

    /// <summary>
    /// Items run in position order from 1 to 21, and each part name matches an entry of Parts in
    /// the same order. The number in a label is not its position, because 7A and 7B take two slots:
    /// GROSS PROFIT is labelled 8 but sits at position 9. The notes refer to items by their label
    /// numbers.
    /// </summary>
    public static readonly IReadOnlyList<GpPlCatalogItem> Items =
    [
        new(TotalSales, "1. Total Sales", "FirstPart",
            "Sales without tax. All item groups unless an Item Group filter is chosen (books' sales - the Standard P&L's trading credit side - when no filter is chosen)", true, false, 1),
        new(PrimarySales, "2. Primary Sales", "FirstPart",
            "1 - Sales to branch units or branch transfers (without tax)", true, false, 2),
        new(Purchases, "3. Purchases", "FirstPart",
            "Total purchases without tax (the Purchase ledgers, as in the Standard P&L)", true, false, 3),
        new(OpeningStock, "4. Opening Stock", "FirstPart",
            "Stock-in-Trade value, or the automatic inventory valuation - as set in Stock Basis", true, false, 4),
        new(DirectExpenses, "5. Direct Expenses", "FirstPart",
            "Direct Expenses account group - its sub-groups and ledgers are listed beneath (e.g. Direct Labour, Direct Production Expenses)", false, false, 5),
        new(ClosingStock, "6. Closing Stock", "FirstPart",
            "4 + 3 + 8 - 1 when stock is carried by the formula; the inventory valuation (as in the Standard P&L) when the stock is valued", true, false, 6),
        new(GpPercent, "7A. GP (MC) %", "FirstPart",
            "(Sales - Material Cost) / Sales for the items sold - same method as the Target Dashboard's Projected Month-End Gross Profit - GP (MC)", true, false, 7),
        new(GpMcValue, "7B. GP (MC) Value", "FirstPart",
            "Value of 7A: Sales Value (1) less the Material Cost (MC) of what was sold", true, false, 8),
        new(GrossProfit, "8. GROSS PROFIT", "FirstPart",
            "1 + 6 - 4 - 3 - 5 when the closing stock is valued and no Item Group filter is chosen (ties to the Standard P&L); otherwise 7B - 5 (GP (MC) Value less Direct Expenses)", true, true, 9),
        new(OtherIncome, "9. Other Income", "SecondPart",
            "Direct and Indirect Income account groups - sub-groups and ledgers are listed beneath", false, false, 10),
        new(AllOtherExpense, "10. All Other Expenses", "SecondPart",
            "Indirect Expenses account group by default - sub-groups and ledgers are listed beneath. Choose ledgers or groups, or leave some out", false, false, 11),
        new(ExclusiveCost, "11. EXCLUSIVE COST", "SecondPart",
            "Total of 10", true, true, 12),
        new(GroupCost, "12. GROUP COST", "ThirdPart",
            "Account groups or ledgers you choose (left blank by default)", false, true, 13),
        new(Reserve, "13A. Reserve", "FourthPart",
            "Reserve ledgers or groups chosen in the report configuration (blank by default), counted where deducted in 5, 10 or 12 - added back in Net Effect", false, false, 14),
        new(DepreciationAddBack, "13B. Depreciation", "FourthPart",
            "Depreciation / non-cash ledgers or groups chosen in the report configuration, counted where deducted in 5, 10 or 12 - added back in Net Effect", false, false, 15),
        new(NetProfit, "14. NET PROFIT", "FourthPart",
            "8 + 9 - 11 - 12", true, true, 16),
        new(RepaymentPaid, "15. Repayment Paid", "FifthPart",
            "Principal repaid on loans: payments debited to the loan ledgers or groups chosen in the report configuration (interest is an expense and is not included)", false, false, 17),
        new(IncomeTaxPaid, "16. Income Tax Paid", "FifthPart",
            "Income tax paid: payments debited to the income-tax ledgers or groups chosen in the report configuration", false, false, 18),
        new(NetEffect, "17. NET EFFECT", "SixthPart",
            "14 + 13A + 13B - 15 - 16", true, true, 19),
        new(TotalGpPercent, "TOTAL GP % (Primary Sales)", "SeventhPart",
            "8 / 2 x 100 - Gross Profit on Primary Sales", true, false, 20),
        new(NpPercent, "NP % (Primary Sales)", "SeventhPart",
            "14 / 2 x 100 - Net Profit on Primary Sales", true, false, 21),
    ];
}

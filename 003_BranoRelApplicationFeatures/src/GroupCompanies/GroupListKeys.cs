/*
 * Holds the fixed string keys that name each report browsed in group-company consolidation, and
 * gathers them into one read-only list for walking through or checking a requested key.
 */
namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>Stable keys for the reports browsed inside group-company consolidation.</summary>
public static class GroupListKeys
{
    public const string TopCustomers = "top-customers";
    public const string TopSuppliers = "top-suppliers";
    public const string TopReceivables = "top-receivables";
    public const string HighMoving = "high-moving";
    public const string HighMargin = "high-margin";
    public const string NonMoving = "non-moving";
    public const string Salesmen = "salesmen";
    public const string BadDebtors = "bad-debtors";
    public const string LoanDetails = "loan-details";
    public const string TopCustomersMonthYear = "top-customers-month-year";
    public const string TopMovingProducts = "top-moving-products";

    /// <summary>
    /// Lists the eleven keys above in declaration order. A new constant is left out of this list
    /// unless it is also added here.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        TopCustomers, TopSuppliers, TopReceivables, HighMoving, HighMargin,
        NonMoving, Salesmen, BadDebtors, LoanDetails, TopCustomersMonthYear,
        TopMovingProducts
    };
}

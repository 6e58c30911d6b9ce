using System.Globalization;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.App.ViewModels;

public partial class GenericReportViewModel
{
    /// Reports whose item rows carry a margin that Ctrl+I can explain (MarginCostingService).
    private static readonly HashSet<string> MarginReports = new(StringComparer.OrdinalIgnoreCase)
        { "gross-profit-item-wise", "high-margin-items", "group-profitability", "voucher-item-profitability" };

    /// Item reports whose item rows drill through to that item's sales vouchers.
    private static readonly HashSet<string> ItemSalesReports = new(StringComparer.OrdinalIgnoreCase)
        { "high-moving-items", "high-margin-items", "non-moving-items", "top-moving-products-month", "gross-profit-item-wise" };

    /// Header date shape (dd-MMM-yyyy), independent of the workstation culture.
    internal static string Iso(DateTimeOffset d) => d.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

    private static bool IsVoucherNumberColumn(ReportColumn c)
    {
        var h = (c.Header + " " + c.Key).ToLowerInvariant();
        // Columns that hold a voucher type, count or date are excluded first, so "Voucher Date"
        // and "Voucher Type" never count as a number column.
        if (h.Contains("type") || h.Contains("count") || h.Contains("date")) return false;
        // Matching uses the header and key together, lower-cased, so "Bill No" and "voucherNumber"
        // both qualify.
        return h.Contains("voucher no") || h.Contains("vch no") || h.Contains("voucherno") || h.Contains("vouchernumber") || h.Contains("voucher number") || h.Contains("bill ref") || h.Contains("invoice no") || h.Contains("bill no");
    }
}

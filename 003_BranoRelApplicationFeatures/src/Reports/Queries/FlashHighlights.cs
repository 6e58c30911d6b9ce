/*
 * Builds the ordered list of short summary sentences for the flash report from DTOs that are
 * already computed. Sales lines appear only when there were bills. The month, receivables and cash
 * lines are checked in every case, and the month line is always added, so the list is never empty.
 * Each condition holds back a line that would say nothing, such as a zero share or a single
 * cashier.
 */
using System.Globalization;
using BranoRel.Application.Features.Reports.Dtos;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// The handful of plain-language lines at the top of the report - the answer to
/// "so what happened?" before anyone reads a table.
/// </summary>
public static class FlashHighlights
{
    private static readonly CultureInfo In = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// Whole rupees with en-IN grouping; a negative value keeps its minus sign after the symbol, as
    /// in ₹-500.
    /// </summary>
    private static string M(decimal v) => "₹" + v.ToString("#,##0", In);

    public static List<string> Build(
        FlashSalesDto sales,
        List<FlashTenderDto> tenders,
        List<FlashHourDto> hourly,
        List<FlashCashierDto> cashiers,
        List<FlashTopDto> topItems,
        FlashComparisonDto previous,
        FlashMonthDto month,
        FlashPositionDto position,
        FlashCashDto cash,
        int days)
    {
        var lines = new List<string>();
        // A one-day report is worded against 'the day before', and any longer one against 'the
        // previous period'.
        var when = days == 1 ? "the day before" : "the previous period";

        if (sales.Bills == 0)
        {
            lines.Add("No sales bills in this period.");
        }
        else
        {
            // Direction first - it is what the report exists to show.
            if (previous.NetSalesChangePercent is decimal pct)
            {
                // A zero change counts as up. A drop prints its size, so -12.5 reads 'down 12.5%'.
                lines.Add(pct >= 0
                    ? $"Sales are up {pct:0.#}% on {when} ({M(sales.NetSales)} against {M(previous.NetSales)})."
                    : $"Sales are down {-pct:0.#}% on {when} ({M(sales.NetSales)} against {M(previous.NetSales)}).");
            }

            // The hourly peak is shown only for a single day. MaxBy keeps the first of any tied
            // hours.
            if (hourly.Count > 0 && days == 1)
            {
                var top = hourly.MaxBy(h => h.Amount)!;
                lines.Add($"Busiest hour: {top.Label} - {top.Bills} bill(s), {M(top.Amount)}.");
            }

            // The first tender is reported as the leading mode, so the order the caller passes
            // decides which mode is named.
            var mode = tenders.FirstOrDefault();
            if (mode != null && mode.SharePercent > 0)
                lines.Add($"{mode.Mode} brought {mode.SharePercent:0.#}% of the money ({M(mode.Amount)}).");

            // The prefix match catches both 'Credit (on account)' and 'Credit Note' from
            // TenderModes. For example, 2500 on credit against 10000 net sales gives 25%.
            var onCredit = tenders.Where(t => t.Mode.StartsWith("Credit", StringComparison.OrdinalIgnoreCase))
                                  .Sum(t => t.Amount);
            if (onCredit > 0 && sales.NetSales > 0)
                lines.Add($"{M(onCredit)} was sold on credit ({Math.Round(onCredit * 100 / sales.NetSales, 1, MidpointRounding.AwayFromZero):0.#}% of sales).");

            var topItem = topItems.FirstOrDefault();
            if (topItem != null)
                lines.Add($"Best seller: {topItem.Name} - {M(topItem.Amount)}.");

            // Skipped when there is only one cashier. The first entry is taken as the top counter.
            if (cashiers.Count > 1 && cashiers[0].Amount > 0)
                lines.Add($"Top counter: {cashiers[0].Cashier} - {cashiers[0].Bills} bill(s), {M(cashiers[0].Amount)}.");

            // Shown only at 5% or more. Returns of 600 on 10000 net sales give 6% and a line; 400
            // gives 4% and no line.
            if (sales.Returns > 0 && sales.NetSales > 0 && sales.Returns * 100 / sales.NetSales >= 5)
                lines.Add($"Returns are {Math.Round(sales.Returns * 100 / sales.NetSales, 1, MidpointRounding.AwayFromZero):0.#}% of sales ({M(sales.Returns)}) - worth a look.");

            if (sales.CancelledBills > 0)
                lines.Add($"{sales.CancelledBills} bill(s) were cancelled.");
        }

        lines.Add($"Month so far: {M(month.NetSales)} net sales from {month.Bills} bill(s), {M(month.AverageDailySales)} a day.");

        if (position.Receivables > 0)
            lines.Add($"Customers owe {M(position.Receivables)} ({position.ReceivableParties} part{(position.ReceivableParties == 1 ? "y" : "ies")}).");

        // A negative closing cash balance is reported as a likely missing entry.
        if (cash.Closing < 0)
            lines.Add($"Cash in hand shows {M(cash.Closing)} - a cash entry may be missing.");

        return lines;
    }
}

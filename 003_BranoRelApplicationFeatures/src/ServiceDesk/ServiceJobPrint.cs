/*
 * Renders one service job as a self-contained A5 HTML page whose title and sections depend on
 * whether the job is delivered. Html writes inline CSS, a company header, a details table, an
 * optional outcome table, an optional money table and closing text. Row and the formatting helpers
 * drop blank fields and HTML-encode free text. Kind, RepairBy and Resolution are public and turn
 * enum values into the printed wording.
 */
using System.Globalization;
using System.Net;
using System.Text;
using BranoRel.Domain.Entities.Service;

namespace BranoRel.Application.Features.ServiceDesk;

/// <summary>
/// One job, as an A5 sheet - the job card to give the customer, and the delivery note when the work is
/// done.
///
/// The two states read differently because they are different pieces of paper. The card carries the
/// customer's phone, the problem they described, and a promised date. The delivery note adds how the job
/// ended, the bill reference, who repaired it and when it was delivered.
/// </summary>
public static class ServiceJobPrint
{
    /// <summary>
    /// Indian English culture gives lakh grouping for money, so 150000 prints as "₹ 1,50,000.00".
    /// </summary>
    private static readonly CultureInfo IN = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// Null becomes an empty string. Free text from the job and the company fields goes through
    /// this encoding before it is written into the markup.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
    /// <summary>
    /// A missing date prints as a hyphen, so a Row built from it is never blank and always shows.
    /// Callers that want a missing date left out pass null instead, as Promised by does.
    /// </summary>
    private static string D(DateOnly? d) => d.HasValue ? d.Value.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) : "-";
    private static string M(decimal v) => "₹ " + v.ToString("N2", IN);

    /// <summary>
    /// Any kind other than Warranty prints as Repair.
    /// </summary>
    public static string Kind(ServiceJobKind k) =>
        k == ServiceJobKind.Warranty ? "Warranty claim" : "Repair";

    /// <summary>
    /// Values not listed here, InHouse among them, print as In-house.
    /// </summary>
    public static string RepairBy(ServiceRepairBy r) => r switch
    {
        ServiceRepairBy.BrandServiceCentre => "Brand service centre",
        ServiceRepairBy.Supplier => "Supplier",
        _ => "In-house",
    };

    // How a closed job ended.
    public static string Resolution(ServiceResolution r) => r switch
    {
        ServiceResolution.Repaired => "Repaired",
        ServiceResolution.Replaced => "Replaced",
        ServiceResolution.ReturnedUnrepaired => "Returned unrepaired",
        ServiceResolution.Refunded => "Refunded",
        ServiceResolution.RejectedByBrand => "Rejected by the brand",
        _ => "-",
    };

    /// <summary>
    /// The print stamp comes from today as passed in. Company, address, phone and gstin form the
    /// letterhead.
    /// </summary>
    public static string Html(ServiceJob j, string company, string address, string phone, string gstin, DateOnly today)
    {
        // Only the Delivered status turns the sheet into a delivery note. Every other status,
        // Ready and Cancelled included, prints as a job card.
        var delivered = j.Status == ServiceJobStatus.Delivered;
        var title = delivered ? "SERVICE DELIVERY NOTE" : "SERVICE JOB CARD";
        // A null UnderWarranty means not yet known. Warranty jobs then show "To be checked", while
        // repairs get null, so Row leaves out the Warranty line.
        var warranty = j.UnderWarranty switch
        {
            true => $"Under warranty (till {D(j.WarrantyUntil)})",
            false => $"Out of warranty (ended {D(j.WarrantyUntil)})",
            null => j.Kind == ServiceJobKind.Warranty ? "To be checked" : null,
        };

        // The @page rule sets A5 with 8 mm margins. The styles sit in the head, so the page needs
        // no outside stylesheet.
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(E(j.Number)).Append("</title><style>")
          .Append("@page{size:A5;margin:8mm}body{font-family:Arial,Helvetica,sans-serif;font-size:11px;color:#111;margin:0}")
          .Append(".head{text-align:center;border-bottom:1.5px solid #111;padding-bottom:6px;margin-bottom:6px}.co{font-size:16px;font-weight:bold}")
          .Append(".title{display:flex;justify-content:space-between;align-items:baseline;margin:6px 0}.title b{font-size:13px;letter-spacing:.5px}")
          .Append("table{width:100%;border-collapse:collapse;margin-bottom:6px}th,td{border:1px solid #999;padding:3px 5px;text-align:left;vertical-align:top}")
          .Append("th{width:34%;background:#f1f3f6;font-weight:600}.money td{text-align:right}.sign{display:flex;justify-content:space-between;margin-top:26px}")
          .Append(".sign div{border-top:1px solid #111;padding-top:2px;width:42%;text-align:center}.terms{font-size:9.5px;color:#333;margin-top:8px}")
          .Append("</style></head><body>");

        // The address and contact lines are written only when they are non-blank.
        sb.Append("<div class=\"head\"><div class=\"co\">").Append(E(company)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(address)) sb.Append("<div>").Append(E(address)).Append("</div>");
        // Blank phone or GSTIN becomes null and is filtered out, and the rest are joined with
        // three spaces. If both are blank the result is empty, and the line is skipped.
        var contact = string.Join("   ", new[]
        {
            string.IsNullOrWhiteSpace(phone) ? null : "Ph: " + phone,
            string.IsNullOrWhiteSpace(gstin) ? null : "GSTIN: " + gstin,
        }.Where(x => x != null));
        if (contact.Length > 0) sb.Append("<div>").Append(E(contact)).Append("</div>");
        sb.Append("</div>");

        // The title is a fixed string and goes in unencoded; the job number is encoded.
        sb.Append("<div class=\"title\"><b>").Append(title).Append("</b><span>No: <b>").Append(E(j.Number))
          .Append("</b> &nbsp; Date: ").Append(D(j.JobDate)).Append("</span></div>");

        // Row returns empty for a blank value, so absent fields vanish instead of leaving empty
        // cells. Brand and model are joined with a slash only between non-blank parts. Bill
        // appears only when a bill number exists, with the purchase date or a hyphen.
        sb.Append("<table>")
          .Append(Row("Customer", j.CustomerName)).Append(Row("Phone", j.CustomerPhone)).Append(Row("Address", j.CustomerAddress))
          .Append(Row("Type", Kind(j.Kind) + (j.IsUrgent ? " - URGENT" : string.Empty)))
          .Append(Row("Item", j.ItemName))
          .Append(Row("Brand / model", string.Join(" / ", new[] { j.Brand, j.Model }.Where(x => !string.IsNullOrWhiteSpace(x)))))
          .Append(Row("Serial / IMEI", j.SerialNumber))
          .Append(Row("Bill", j.BillNumber == null ? null : $"{j.BillNumber} dated {D(j.PurchaseDate)}"))
          .Append(Row("Warranty", warranty))
          .Append(Row("Problem", j.Problem))
          .Append(Row("Accessories received", j.Accessories))
          .Append(Row("Condition", j.ConditionAtIntake))
          .Append(Row("Promised by", j.PromisedDate.HasValue ? D(j.PromisedDate) : null))
          .Append("</table>");

        // The outcome table is printed only on the delivery note. Repaired by is left out for
        // in-house work; otherwise it shows the repairer label and SentTo. Delivered on always
        // prints, as a hyphen when no date is set.
        if (delivered)
        {
            sb.Append("<table>")
              .Append(Row("Result", Resolution(j.Resolution)))
              .Append(Row("Bill no.", j.BillReference))
              .Append(Row("Repaired by", j.RepairBy == ServiceRepairBy.InHouse ? null : $"{RepairBy(j.RepairBy)}: {j.SentTo}"))
              .Append(Row("Their reference", j.ExternalReference))
              .Append(Row("Delivered on", D(j.DeliveredOnDate)))
              .Append(Row("Remarks", j.DeliveryNote))
              .Append("</table>");
        }

        // The delivery note shows the final charges and the job card shows the estimate, both in
        // the same first money row.
        var charges = delivered ? j.FinalCharges : j.EstimateAmount;
        // The money table is skipped when charges, advance and paid-on-delivery are all zero or
        // less. A refund amount alone does not bring it in.
        if (charges > 0 || j.AdvanceAmount > 0 || j.PaidOnDelivery > 0)
        {
            // The GST note is added to the heading only for delivered jobs with a positive rate,
            // with up to two decimals, so 18 gives 18% and 12.5 gives 12.5%. Advance, paid and
            // refund rows appear only when positive. Balance due always prints in bold, taken from
            // the job's BalanceDue.
            sb.Append("<table class=\"money\">")
              .Append($"<tr><th>{(delivered ? "Charges" : "Estimate")}{(delivered && j.ChargesGstPercent > 0 ? $" (incl. GST {j.ChargesGstPercent:0.##}%)" : string.Empty)}</th><td>{M(charges)}</td></tr>")
              .Append(j.AdvanceAmount > 0 ? "<tr><th>Advance paid</th><td>" + M(j.AdvanceAmount) + "</td></tr>" : string.Empty)
              .Append(j.PaidOnDelivery > 0 ? "<tr><th>Paid on delivery</th><td>" + M(j.PaidOnDelivery) + "</td></tr>" : string.Empty)
              .Append(j.RefundAmount > 0 ? "<tr><th>Advance refunded</th><td>" + M(j.RefundAmount) + "</td></tr>" : string.Empty)
              .Append($"<tr><th>Balance due</th><td><b>{M(j.BalanceDue)}</b></td></tr>")
              .Append("</table>");
        }

        // Delivered jobs get a receipt acknowledgement and a signature pair. Job cards get the
        // terms text and a customer signature box instead. The company name is encoded in both.
        sb.Append(delivered
            ? "<div class=\"sign\"><div>Received the item in good condition - customer</div><div>For " + E(company) + "</div></div>"
            : "<div class=\"terms\">Please bring this card when you collect the item. The estimate may change after inspection; we will call you "
              + "before doing extra work. Warranty repairs are subject to the brand's approval. Items not collected within 60 days of the ready date "
              + "may be disposed of. We are not responsible for data on phones / laptops - please keep a backup.</div>"
              + "<div class=\"sign\"><div>Customer's signature</div><div>For " + E(company) + "</div></div>");

        sb.Append("<div class=\"terms\" style=\"text-align:right\">Printed ").Append(D(today)).Append("</div>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Both label and value are encoded. A whitespace-only value counts as blank and produces no
    /// row.
    /// </summary>
    internal static string Row(string label, string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : $"<tr><th>{E(label)}</th><td>{E(value)}</td></tr>";
}

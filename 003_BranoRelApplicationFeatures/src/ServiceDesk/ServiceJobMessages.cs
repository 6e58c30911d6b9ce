/*
 * Builds the plain-text customer message for a service job by choosing one template from the job's
 * current status. Optional clauses are added only when their data is present, and the company
 * signature goes at the end. Dates and amounts use invariant culture, so the text does not change
 * with the server's locale.
 */
using System.Globalization;
using BranoRel.Domain.Entities.Service;

namespace BranoRel.Application.Features.ServiceDesk;

/// <summary>
/// What to write to the customer, per job state. A plain function, no I/O. Kept deliberately templated:
/// the same message for the same state every time.
/// </summary>
public static class ServiceJobMessages
{
    /// <summary>
    /// Invariant culture keeps the month abbreviation in English whatever the thread culture is.
    /// The result is a two-digit day, a three-letter month and a four-digit year, joined by
    /// hyphens.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
    /// <summary>
    /// Always two decimals with no thousands separator, so 1500 becomes "Rs. 1500.00".
    /// </summary>
    private static string Rs(decimal v) => "Rs. " + v.ToString("0.00", CultureInfo.InvariantCulture);

    public static string For(ServiceJob j, string company)
    {
        // A blank brand or item name is dropped, so no stray space appears. Brand null with item
        // "Fan" gives "Fan", and both blank gives an empty string.
        var item = string.Join(' ', new[] { j.Brand, j.ItemName }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // Shared opening for most templates. Received and Delivered word their own opening
        // instead.
        var who = $"Dear {j.CustomerName}, your {item} (job {j.Number})";
        // A blank company name adds nothing; otherwise the trimmed name is appended after a dash.
        var sign = string.IsNullOrWhiteSpace(company) ? string.Empty : $" - {company.Trim()}";
        // Read once, so the Ready and Delivered arms test and print the same value.
        var due = j.BalanceDue;

        // Received words the claim as "a warranty claim" only for Warranty jobs. Its promised date
        // and advance clauses appear only when set and positive. Any status without its own arm
        // falls to the default, which appends ServiceJob.Label to the shared opening.
        var text = j.Status switch
        {
            ServiceJobStatus.Received =>
                $"Dear {j.CustomerName}, we have received your {item} for "
                + (j.Kind == ServiceJobKind.Warranty ? "a warranty claim" : "repair")
                + $". Job no. {j.Number}."
                + (j.PromisedDate.HasValue ? $" Expected by {D(j.PromisedDate.Value)}." : string.Empty)
                + (j.AdvanceAmount > 0 ? $" Advance received {Rs(j.AdvanceAmount)}." : string.Empty)
                + " Please keep the job card.",

            ServiceJobStatus.InRepair => $"{who} is being repaired." + (j.PromisedDate.HasValue ? $" Expected by {D(j.PromisedDate.Value)}." : string.Empty),

            ServiceJobStatus.WaitingForParts => $"{who} is waiting for spare parts. We will inform you as soon as it is ready.",

            ServiceJobStatus.SentOut =>
                $"{who} has been sent to {j.SentTo ?? "the service centre"}"
                + (!string.IsNullOrEmpty(j.ExternalReference) ? $" (ref. {j.ExternalReference})" : string.Empty)
                + ". We will inform you when it is back.",

            ServiceJobStatus.Ready =>
                $"{who} is ready for collection."
                + (due > 0 ? $" Amount payable {Rs(due)}." : string.Empty)
                + " Please bring the job card.",

            ServiceJobStatus.Delivered =>
                $"Thank you, {j.CustomerName}. Your {item} (job {j.Number}) was delivered on {D(j.DeliveredOnDate ?? j.JobDate)}."
                + (j.BillVoucherNumber != null ? $" Bill {j.BillVoucherNumber}." : string.Empty)
                + (due > 0 ? $" Balance due {Rs(due)}." : string.Empty),

            ServiceJobStatus.Cancelled =>
                $"{who} has been cancelled."
                + (j.RefundAmount > 0 ? $" Advance {Rs(j.RefundAmount)} refunded." : string.Empty)
                + " Please collect the item with the job card.",

            _ => $"{who}: {ServiceJob.Label(j.Status)}.",
        };
        // The signature is added after every arm, the default included.
        return text + sign;
    }
}

using System.Globalization;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Notifications.Reminders;

/// <summary>
/// Who to remind about outstanding bills, and what to say — the pure half of the feature,
/// kept apart from the handlers so the rules can be tested on their own.
///
/// A <i>filter</i>, not a mass-send button: only parties whose bills fall in the chosen age
/// bucket and reach the minimum amount are picked.
/// </summary>
public static class OutstandingReminders
{
    /// <summary>One batch is at most this many parties.</summary>
    public const int MaxBatch = 25;

    /// <summary>
    /// The text a message starts from when the user gives none. The placeholders are
    /// documented on <see cref="OutstandingReminderFilterDto.MessageText"/>.
    /// </summary>
    public const string DefaultText = "Dear {PartyName}, a friendly reminder from {CompanyName}: Rs. {Amount} is pending against {Bills}{Due}{Overdue}. Kindly arrange the payment. Please ignore if already paid. Thank you.";

    /// <summary>
    /// Indian grouping puts commas after the first three digits and then every two, so 3540000
    /// formats as 35,40,000.00; an invariant culture would give 3,540,000.00.
    /// </summary>
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// The amount as a plain figure — <c>35,400.00</c>, with Indian digit grouping and
    /// no currency symbol. Two decimals: money.
    /// </summary>
    public static string Rupees(decimal v) => v.ToString("#,##0.00", India);

    /// <summary>
    /// One entry per party among the bills that survive the filter, ready for the dialog.
    /// On-account money is set apart from the bills the message names.
    /// </summary>
    public static IReadOnlyList<OutstandingReminderPartyDto> Parties(
        IEnumerable<OutstandingBillDto> receivables,
        OutstandingReminderFilterDto filter,
        string companyName)
    {
        // A null bucket means no age filter: every non-advance bill counts, and on-account credits
        // are then netted into the amount below.
        var bucket = OutstandingAgeBuckets.Find(filter.Bucket);

        var parties = new List<OutstandingReminderPartyDto>();
        foreach (var group in receivables.GroupBy(b => b.LedgerId))
        {
            var rows = group.ToList();
            // Advance / on-account money is a credit the customer has paid ahead, not a
            // receivable. It is kept out of the age bucket — money in advance has no overdue
            // age — so it never ends up among the bills a message names.
            var onAccountRows = rows.Where(IsOnAccountMoney).ToList();
            // With a bucket chosen, a bill with no overdue days is passed to Contains as null, so
            // whether it is kept rests on the bucket's own rule.
            var oldRows = rows.Where(b => !IsOnAccountMoney(b)
                                          && (bucket is null || bucket.Contains(b.OverdueDays))).ToList();
            // A party with only advance money, or with nothing in the bucket, gets no entry at
            // all, not an entry with zero.
            if (oldRows.Count == 0) continue;

            // The amount is what the party still owes: with no bucket chosen, on-account
            // credits net the figure down. A party left owing nothing, or less than the
            // minimum amount, is not reminded.
            var amount = oldRows.Sum(b => b.PendingAmount)
                + (bucket is null ? onAccountRows.Sum(b => b.PendingAmount) : 0m);
            // The zero check covers a minimum of zero or less: bills of 5,000 against an advance
            // of 6,000 net to -1,000 and are dropped.
            if (amount <= 0m || amount < filter.MinAmount) continue;

            // The bills the message names: the oldest first, by due date, then bill date.
            var named = oldRows.OrderBy(b => b.DueDate ?? b.BillDate ?? DateOnly.MaxValue).ToList();
            // This is the first due date in the sorted list, not the minimum of all due dates: a
            // bill whose due date is missing but whose bill date is earlier can come first.
            DateOnly? oldestDue = named.Select(b => b.DueDate).FirstOrDefault(d => d.HasValue);
            // Negative or missing overdue days count as zero, so bills not yet due give 0 and drop
            // the overdue clause.
            int maxOverdue = oldRows.Max(b => Math.Max(0, b.OverdueDays ?? 0));

            // Name and phone come from the first row of the group, advance rows included; rows of
            // one ledger are taken to agree.
            var first = group.First();
            parties.Add(new OutstandingReminderPartyDto(
                first.LedgerId,
                first.LedgerName,
                Clean(first.PartyPhone),
                amount,
                oldRows.Count,
                oldestDue,
                maxOverdue,
                Message(filter.MessageText, first.LedgerName, companyName, amount, named, oldestDue, maxOverdue)));
        }

        // Most owed first, then by name: the first page the user sends is the one that matters.
        return parties
            .OrderByDescending(p => p.Amount)
            .ThenBy(p => p.PartyName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A cash advance: credit-sign on-account money with no bill under it.
    /// </summary>
    private static bool IsOnAccountMoney(OutstandingBillDto b) =>
        b.RefType == BillRefType.OnAccount && b.PendingAmount < 0m;

    private static string? Clean(string? phone) => string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();

    /// <summary>
    /// The whole message — the text verbatim apart from the placeholders.
    ///
    /// <c>{Bills}</c> is singular/plural shaped: the customer who owes three bills should
    /// not be told about "bill". <c>{Due}</c> and <c>{Overdue}</c> are self-starting clauses
    /// (<c>", due since …"</c>, <c>" (n days overdue)"</c>), empty when there is nothing
    /// to put in them.
    /// </summary>
    public static string Message(
        string? text, string party, string company, decimal amount,
        IReadOnlyList<OutstandingBillDto> bills, DateOnly? oldestDue, int maxOverdue)
    {
        // A bill with no invoice number falls back to its bill reference.
        var refs = bills.Select(b => string.IsNullOrWhiteSpace(b.InvoiceNumber) ? b.BillReference : b.InvoiceNumber).ToList();
        // Five named at most: a message of forty bill numbers is a message nobody reads.
        var named = string.Join(", ", refs.Take(5)) + (refs.Count > 5 ? $" and {refs.Count - 5} more" : string.Empty);
        // Three bills with refs A, B, C give "3 bills (A, B, C)"; seven give "7 bills (A, B, C, D,
        // E and 2 more)".
        var billsText = refs.Count == 1 ? $"bill {named}" : $"{refs.Count} bills ({named})";
        var due = oldestDue?.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

        // Order matters: {Bills} and {Due} are replaced before {BillCount} would be seen as
        // containing them, and {DueDate} and {OverdueDays} must go before {Due} and {Overdue}, or
        // the shorter tokens would eat the start of the longer ones.
        return (string.IsNullOrWhiteSpace(text) ? DefaultText : text.Trim())
            .Replace("{PartyName}", party, StringComparison.OrdinalIgnoreCase)
            .Replace("{CompanyName}", company, StringComparison.OrdinalIgnoreCase)
            .Replace("{Amount}", Rupees(amount), StringComparison.OrdinalIgnoreCase)
            .Replace("{BillCount}", refs.Count.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{Bills}", billsText, StringComparison.OrdinalIgnoreCase)
            .Replace("{DueDate}", due ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("{OverdueDays}", maxOverdue.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{Due}", due is null ? string.Empty : $", due since {due}", StringComparison.OrdinalIgnoreCase)
            .Replace("{Overdue}", maxOverdue > 0 ? $" ({maxOverdue} days overdue)" : string.Empty,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the error says the messaging integration or the company isn't set up,
    /// rather than that a single message failed.
    /// </summary>
    public static bool IsSetupProblem(string? error) =>
        error is not null && (
            error.Contains("not configured", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("not set up", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("Company not found", StringComparison.OrdinalIgnoreCase));
}

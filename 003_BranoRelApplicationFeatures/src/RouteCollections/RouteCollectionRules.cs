using System.Globalization;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>
/// Collection-sheet logic, kept PURE (no EF): oldest-first apportionment over the TICKED open bills, what does not fit becomes
/// an on-account advance, each customer's message is invoice-naming with the balance figure.
/// </summary>
public static class RouteCollectionRules
{
    /// <summary>Bill reference for an advance (not tied to an invoice).</summary>
    public const string OnAccountReference = "On Account";

    /// <summary>A pending ledger bill of the customer. <paramref name="Original"/> and <paramref name="DueDate"/> are not read
    /// by <see cref="Allocate"/>.</summary>
    public sealed record OpenBill(string BillReference, string? InvoiceNumber, DateOnly? BillDate, decimal Pending, bool IsOnAccount,
        decimal Original = 0m, DateOnly? DueDate = null);

    /// <summary>One allocation row for the posted receipt.</summary>
    public sealed record Allocation(string BillReference, string? InvoiceNumber, decimal Amount);

    /// <summary>The allocation of one received amount over a customer's open bills.</summary>
    public sealed record Result(List<Allocation> Allocations, decimal OnAccount);

    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Oldest-first allocation of the <paramref name="amount"/> over the <paramref name="ticked"/> open bills (only bills the
    /// customer actually TICKED can receive money; an empty/null ticked set means "all open bills, oldest first"). Anything that
    /// does not fit an invoice is <see cref="Result.OnAccount"/> as a whole. Exact at 2dp.
    /// </summary>
    public static Result Allocate(IReadOnlyList<OpenBill> openBills, IReadOnlyCollection<string>? ticked, decimal amount)
    {
        // Rounding first means every later comparison and subtraction works on whole paise; zero
        // or negative amounts yield no allocations and no advance.
        amount = R2(amount);
        if (amount <= 0)
            return new Result(new List<Allocation>(), 0m);

        // An empty ticked list is treated like null, so every open bill becomes eligible, not
        // none; matching ignores case.
        var tickedSet = ticked is { Count: > 0 }
            ? new HashSet<string>(ticked, StringComparer.OrdinalIgnoreCase)
            : null;

        // Existing advances and settled or credit bills never receive money. Undated bills sort
        // last, and ties break by reference so the order is repeatable.
        var eligible = openBills
            .Where(b => !b.IsOnAccount && b.Pending > 0 && (tickedSet is null || tickedSet.Contains(b.BillReference)))
            .OrderBy(b => b.BillDate ?? DateOnly.MaxValue)
            .ThenBy(b => b.BillReference, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var remaining = amount;
        var allocations = new List<Allocation>();
        foreach (var bill in eligible)
        {
            if (remaining <= 0) break;
            // Each step takes the lesser of what is left and the bill's pending amount, e.g. 1,500
            // over bills of 1,000 and 800 gives 1,000 then 500.
            var apply = R2(Math.Min(remaining, bill.Pending));
            if (apply <= 0) continue;
            allocations.Add(new Allocation(bill.BillReference, bill.InvoiceNumber, apply));
            remaining = R2(remaining - apply);
        }
        // Whatever was not absorbed by ticked bills becomes the on-account advance; with no
        // eligible bills the whole amount does.
        return new Result(allocations, remaining);
    }

    /// <summary>
    /// Indian digit grouping, e.g. 1234567.5 prints as 12,34,567.50.
    /// </summary>
    public static string Money(decimal v) => R2(v).ToString("#,##,##0.00", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>
    /// The per-customer message: the invoices paid (the first few named, any excess counted), received on date, by whom, and the
    /// balance after - so the customer can reconcile at a glance.
    /// </summary>
    public static string Message(string companyName, string customerName, decimal amount, DateOnly date, string receiptNumber,
        IReadOnlyList<string> invoices, decimal balanceAfter, string collectorName)
    {
        string tail;
        switch (invoices.Count)
        {
            // Up to three invoices are named in full; with none the "against" clause is left out
            // entirely.
            case <= 3:
                tail = invoices.Count == 0 ? string.Empty : " against " + string.Join(", ", invoices);
                break;
            default:
                // With five invoices this names the first three and adds "+2 more".
                tail = $" against {string.Join(", ", invoices.Take(3))} +{invoices.Count - 3} more";
                break;
        }
        // The 0.009 band treats sub-paisa leftovers as zero; a negative balance is reported as an
        // advance held for the customer.
        var balancePart = balanceAfter > 0.009m ? $"Balance due Rs.{Money(balanceAfter)}." :
            balanceAfter < -0.009m ? $"Advance with us Rs.{Money(-balanceAfter)}." : "No balance due.";
        var text = $"Dear {customerName.Trim()}, received Rs.{Money(amount)} on {date:dd-MM-yyyy}{tail} (Rcpt {receiptNumber}, by {collectorName.Trim()}). {balancePart} Thank you - {companyName.Trim()}";
        // The message is cut to at most 1000 characters, which can drop the closing company name.
        return text.Length <= 1000 ? text : text[..1000];
    }

    /// <summary>The next sheet number (LR-0007): one past the highest trailing number among the existing ones.</summary>
    public static string NextNumber(IEnumerable<string> existing)
    {
        var max = 0;
        foreach (var n in existing)
        {
            // Only the trailing digit run counts, so "LR-0012" gives 12 and a number with no
            // trailing digits is ignored.
            var digits = new string(n.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()); // the trailing number
            // Runs of ten or more digits are skipped so the value always fits in an int; with no
            // usable numbers the next sheet is LR-0001.
            if (digits.Length > 0 && digits.Length < 10 && int.TryParse(digits, out var v) && v > max)
                max = v;
        }
        return $"LR-{max + 1:0000}";
    }

    /// <summary>99 99 99 999 - the cap on a typed amount.</summary>
    public static readonly decimal MaxAmount = 999999999m;
}

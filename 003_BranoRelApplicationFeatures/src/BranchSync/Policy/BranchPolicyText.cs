/*
 * Turns stored policy JSON into one sentence for status screens: BranchPolicy.FromJson parses it,
 * each setting adds a clause, and the clauses are joined with commas and end with a full stop.
 */
namespace BranoRel.Application.Features.BranchSync.Policy;

/// <summary>Human-readable sentences about a policy, for status screens.</summary>
public static class BranchPolicyText
{
    public static string Describe(string? json)
    {
        var p = BranchPolicy.FromJson(json);
        var parts = new List<string>();

        if (p.MastersFromHqOnly)
            parts.Add(p.AllowBranchCustomers
                ? "masters from HQ only (customers can be added here)"
                : "masters from HQ only");
        else
            parts.Add("own masters allowed");

        parts.Add(p.UsersFromHqOnly ? "users and roles from HQ only" : "own users allowed");

        // A null MaxBackdatedDays adds no clause; 0 reads "today's date only", and 3 reads
        // "vouchers up to 3 day(s) back".
        if (p.MaxBackdatedDays is { } backdating)
            parts.Add(backdating == 0 ? "today's date only" : $"vouchers up to {backdating} day(s) back");
        if (!p.AllowVoucherEdit) parts.Add("no altering saved vouchers");
        if (!p.AllowVoucherDelete) parts.Add("no deleting vouchers");

        return string.Join(", ", parts) + ".";
    }
}

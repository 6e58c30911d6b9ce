using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.PartyPortal.Common;

/// <summary>
/// Determines the party "type" — <c>Customer</c> or <c>Vendor</c> — of a party ledger.
///
/// A ledger's type follows from the <c>AccountGroup</c> it belongs to, whose
/// parent chain leads either to Sundry Debtors (a party who owes us) or to
/// Sundry Creditors (one we owe).
/// </summary>
public static class PartyTypeResolver
{
    public const string Customer = "Customer";
    public const string Vendor = "Vendor";

    /// <summary>
    /// Does an account head sit under the party masters (Sundry Debtors /
    /// Sundry Creditors)? Walks up the AccountGroup hierarchy from the given
    /// group, stopping if a group is reached a second time.
    /// </summary>
    /// <param name="allGroupsInCompany">All account groups for the company (flat list, loaded by caller)</param>
    public static bool IsParty(
        Guid accountGroupId,
        IReadOnlyCollection<AccountGroup> allGroupsInCompany)
    {
        // Remembers each group seen, so a parent chain that loops back on itself ends the walk
        // instead of spinning forever.
        var visited = new HashSet<Guid>();
        var current = allGroupsInCompany.FirstOrDefault(g => g.Id == accountGroupId);

        while (current is not null && visited.Add(current.Id))
        {
            // Matches on name substrings, so any group whose name contains either word counts, in
            // any letter case.
            if (current.Name.Contains("Debtor", StringComparison.OrdinalIgnoreCase)
                || current.Name.Contains("Creditor", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A parent id that is not in the supplied list ends the walk, and the result is false.
            current = current.ParentGroupId.HasValue
                ? allGroupsInCompany.FirstOrDefault(g => g.Id == current.ParentGroupId.Value)
                : null;
        }

        return false;
    }

    /// <summary>
    /// Walks up the AccountGroup hierarchy from the given group
    /// and returns Customer, Vendor, or defaults to Customer if unresolvable.
    /// </summary>
    /// <param name="accountGroupId">The ledger's account group to start from</param>
    /// <param name="allGroupsInCompany">All account groups for the company (flat list, loaded by caller)</param>
    public static string Resolve(
        Guid accountGroupId,
        IReadOnlyCollection<AccountGroup> allGroupsInCompany)
    {
        // An unknown starting group skips the loop and falls back to Customer.
        var current = allGroupsInCompany.FirstOrDefault(g => g.Id == accountGroupId);

        // Walk up the parent chain
        while (current is not null)
        {
            // Debtor is tested before Creditor, so a group name containing both resolves to
            // Customer. The nearest matching group up the chain wins.
            if (current.Name.Contains("Debtor", StringComparison.OrdinalIgnoreCase))
            {
                return Customer;
            }

            if (current.Name.Contains("Creditor", StringComparison.OrdinalIgnoreCase))
            {
                return Vendor;
            }

            // Unlike IsParty, this walk keeps no visited set. It ends only when it reaches a group
            // with no parent or a parent missing from the list.
            current = current.ParentGroupId.HasValue
                ? allGroupsInCompany.FirstOrDefault(g => g.Id == current.ParentGroupId.Value)
                : null;
        }

        // Default to Customer if neither Debtor nor Creditor found in chain
        return Customer;
    }
}

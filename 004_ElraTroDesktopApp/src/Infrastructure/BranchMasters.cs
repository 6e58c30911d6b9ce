using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.BranchSync.Policy;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// Whether this branch's masters are managed by HQ (BranchOperationMode - one switch tells
/// this branch everything). Decided from the company settings: a branch whose masters come
/// from HQ keeps its own customers, while a stand-alone branch never sees the switch.
/// </summary>
public static class BranchMasters
{
    /// <summary>The one account group branches might add by place (no per-branch switch).</summary>
    public const string CustomersGroup = "Sundry Debtors";
    private static Guid _companyId;

    /// <summary>True when this is a branch whose masters are managed by HQ.</summary>
    public static bool FromHq { get; private set; }

    /// <summary>The branch's place, for messages.</summary>
    public static string? BranchName { get; private set; }

    /// <summary>True when this branch's users and passwords are managed by HQ.</summary>
    public static bool UsersFromHq { get; private set; }

    /// <summary>What Settings > Users shows when this branch's users belong to HQ.</summary>
    public static string UsersMessage => UsersFromHq
        ? "Users, passwords and roles of " + (BranchName ?? "this branch") +
          " are managed by HQ (HQ users & roles > Branch logins). Ask HQ to add a user, change a role or reset a password - the change arrives here within a minute."
        : string.Empty;

    /// <summary>Raised after a load or a login brings the payload, so open forms can react.</summary>
    public static event Action? Changed;

    /// <summary>
    /// What the forms show when HQ manages the masters: changes come as packages - ask HQ. A branch
    /// that may still add customers says which masters belong to HQ.
    /// </summary>
    public static string Message => FromHq
        ? "Masters are managed by HQ for " + (BranchName ?? "this branch") + " - they arrive here as master packages. " +
          (AllowCustomers ? "Only customers (Sundry Debtors) can be added here." : "Ask HQ to create or change a master.")
        : string.Empty;

    /// <summary>
    /// Re-reads the switch from the server; called when the company opens and at login, so a
    /// change made at HQ reaches the form that is already open.
    /// </summary>
    public static async Task LoadAsync(IElraTroClient client, Guid companyId)
    {
        // An empty id means no company is open, so the switch resets to a branch that manages its
        // own masters, may add customers and has no name.
        if (companyId == Guid.Empty)
        {
            Set(Guid.Empty, false, true, null);
            return;
        }

        try
        {
            var s = await client.Companies.GetBranchSettingsAsync(companyId);
            // Masters count as HQ-managed only when the company is a branch and has the HQ flag;
            // the flag alone on a non-branch company locks nothing.
            Set(companyId, s.IsBranch && s.MastersFromHq, s.AllowCustomers, s.BranchName, s.UsersFromHq);
        }
        catch
        {
            // Any failure to read the settings falls back to unrestricted masters, and the
            // exception never reaches the caller, so opening a company cannot fail here.
            Set(companyId, false, true, null, false); // settings unavailable: normal masters
        }
    }

    public static void Set(Guid companyId, bool fromHq, bool allowCustomers, string? branchName, bool usersFromHq = false)
    {
        _companyId = companyId;
        FromHq = fromHq;
        AllowCustomers = allowCustomers;
        BranchName = branchName;
        UsersFromHq = usersFromHq;
        // Raised on every Set, even when nothing changed, and run on the caller's thread; handlers
        // should be cheap and re-read the properties.
        Changed?.Invoke();
    }

    /// <summary>
    /// Is this group the customers group - Sundry Debtors, or one underneath it? Works from
    /// the group list the form already fetched, so no extra call - and it holds for groups
    /// these clients add later.
    /// </summary>
    public static bool IsCustomerGroup(Guid? groupId, IEnumerable<AccountGroupDto> groups)
    {
        // Grouping first, rather than calling ToDictionary directly, tolerates duplicate ids in
        // the fetched list, where the first entry wins instead of the call throwing.
        var byId = groups.GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First());
        // Walks up the parent chain. It stops on a null id, an id missing from the list, or after
        // 32 steps, so a cycle in the parent links cannot loop forever. For example, in Sundry
        // Debtors > Retail > Walk-in, starting from Walk-in finds the match at depth 2.
        for (var depth = 0; groupId is { } start && byId.TryGetValue(start, out var group) && depth < 32; depth++)
        {
            // Matching trims the name and ignores case, so " sundry debtors" also counts as the
            // customers group.
            if (string.Equals(group.Name.Trim(), CustomersGroup, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            groupId = group.ParentGroupId;
        }
        return false;
    }

    /// <summary>
    /// The message when a ledger edit must not save: master control by HQ inside a branch
    /// (one switch tells this branch everything), or - for editing an existing ledger - the
    /// branch's option to add customers only, and only ones that stay in the customers group.
    /// </summary>
    public static string? LedgerRefusal(Guid? newGroupId, Guid? oldGroupId, IEnumerable<AccountGroupDto> groups)
    {
        if (!FromHq)
        {
            return null; // a stand-alone branch keeps its masters, open choices
        }

        // A new ledger may only be a customer in the customers group; editing a customer may
        // change its details, but moving it to another group needs the HQ switch.
        var all = groups as IReadOnlyCollection<AccountGroupDto> ?? groups.ToList();
        // A null old group means a new ledger. Both the new and the old group must lie under the
        // customers group, so moving a customer out, or a non-customer in, is refused. A null new
        // group never matches and is refused too.
        if (AllowCustomers && IsCustomerGroup(newGroupId, all) && (oldGroupId is null || IsCustomerGroup(oldGroupId, all)))
        {
            return null;
        }

        // FromHq is true here, so the message is never empty.
        return Message;
    }

    /// <summary>True when the branch may still add customers (Sundry Debtors) itself.</summary>
    public static bool AllowCustomers { get; private set; } = true;
}

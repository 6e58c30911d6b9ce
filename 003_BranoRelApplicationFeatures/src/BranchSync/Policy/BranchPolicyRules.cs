using BranoRel.Application.Features.Auth.Commands;
using BranoRel.Application.Features.Vouchers.Commands;

namespace BranoRel.Application.Features.BranchSync.Policy;

/// <summary>
/// Which requests the branch policy governs, and the refusal when a policy forbids one.
/// Read by BranchPolicyBehavior.
/// </summary>
public static class BranchPolicyRules
{
    /// <summary>Command namespaces of the masters a branch receives from HQ.</summary>
    private static readonly string[] MasterNamespaces =
    {
        ".Features.Ledgers.Commands",
        ".Features.AccountGroups.Commands",
        ".Features.CostCentres.Commands",
        ".Features.Inventory.Commands",
    };

    /// <summary>Commands that add, change or remove users or roles.</summary>
    public static bool IsUserAdministration(object request)
    {
        var type = request.GetType();
        var ns = type.Namespace ?? string.Empty;
        return type.Name.EndsWith("Command", StringComparison.Ordinal)
               && (ns.Contains(".Features.Users", StringComparison.Ordinal)
                   || ns.Contains(".Features.Roles", StringComparison.Ordinal));
    }

    /// <summary>Commands by which signed-in users change their own login.</summary>
    public static bool IsOwnLoginChange(object request)
        => request is ChangePasswordCommand or UpdateMyNameCommand;

    /// <summary>Requests that the master-data and voucher rules look at.</summary>
    public static bool IsChecked(object request)
        => IsMasterChange(request)
           || request is CreateVoucherCommand or UpdateVoucherCommand or DeleteVoucherCommand;

    /// <summary>The refusal text when the policy forbids the request; null when it is allowed.</summary>
    public static string? Violation(object request, BranchPolicy policy, DateOnly today)
    {
        if (policy.MastersFromHqOnly && IsMasterChange(request))
            return "Masters are managed by HQ for this branch. Ask HQ to add or change it - it arrives here within a minute.";

        switch (request)
        {
            case DeleteVoucherCommand when !policy.AllowVoucherDelete:
                return "HQ does not allow deleting vouchers at this branch.";
            case UpdateVoucherCommand when !policy.AllowVoucherEdit:
                return "HQ does not allow altering saved vouchers at this branch.";
            case CreateVoucherCommand create when TooOld(create.VoucherDate, policy, today):
            case UpdateVoucherCommand update when TooOld(update.VoucherDate, policy, today):
                return policy.MaxBackdatedDays == 0
                    ? "HQ allows only today's date for vouchers at this branch."
                    : $"HQ allows vouchers up to {policy.MaxBackdatedDays} day(s) back at this branch.";
        }

        return null;
    }

    /// <summary>Create, update and delete commands of the HQ-owned masters.</summary>
    private static bool IsMasterChange(object request)
    {
        var type = request.GetType();
        var ns = type.Namespace ?? string.Empty;
        return type.Name.EndsWith("Command", StringComparison.Ordinal)
               && (type.Name.StartsWith("Create", StringComparison.Ordinal)
                   || type.Name.StartsWith("Update", StringComparison.Ordinal)
                   || type.Name.StartsWith("Delete", StringComparison.Ordinal))
               && MasterNamespaces.Any(m => ns.EndsWith(m, StringComparison.Ordinal));
    }

    /// <summary>A null limit allows any date; 0 allows today only.</summary>
    private static bool TooOld(DateOnly date, BranchPolicy policy, DateOnly today)
        => policy.MaxBackdatedDays is { } days && date < today.AddDays(-days);
}

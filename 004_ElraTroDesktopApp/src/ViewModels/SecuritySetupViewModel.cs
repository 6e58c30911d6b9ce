/*
 * Wraps role and user records from the application layer as rows and tick items that list and
 * pick-list views bind to. RoleRow and UserRow hold one record each and work out every display
 * string again on each read, so they show whatever the record holds at that moment. RoleChoice and
 * CompanyChoice carry an id and name plus an IsChecked flag that raises change notifications when
 * a box is ticked.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BranoRel.Application.Features.Roles.Dtos;
using BranoRel.Application.Features.Users.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One row in the Roles list.</summary>
public sealed class RoleRow
{
    public RoleRow(RoleDto role) => Role = role;
    public RoleDto Role { get; }
    public string Name => Role.Name;
    public string Description => Role.Description ?? string.Empty;
    public string TypeText => Role.IsSystemDefined ? "System" : "Custom";
    /// <summary>
    /// A single count shows when the role adds nothing through its base; otherwise both show, e.g.
    /// 5 own and 12 effective gives "5 own · 12 with base".
    /// </summary>
    public string PermissionsText => Role.EffectivePermissionKeys.Count == Role.PermissionKeys.Count
        ? $"{Role.PermissionKeys.Count} permissions"
        : $"{Role.PermissionKeys.Count} own · {Role.EffectivePermissionKeys.Count} with base";
    public string BaseText => string.IsNullOrWhiteSpace(Role.BaseRoleName)
        ? string.Empty : "Basic facilities of " + Role.BaseRoleName;
    public bool HasBase => !string.IsNullOrWhiteSpace(Role.BaseRoleName);
    /// <summary>
    /// Only limits that are set join the text: 3 days and no cutoff gives "Back dates: up to 3
    /// day(s)".
    /// </summary>
    public string BackdatingText => Role.MaxBackdatedVoucherDays is null && Role.BackdatedVoucherCutoffDate is null
        ? "Back dates: unrestricted"
        : "Back dates: " + string.Join(", ", new[]
        {
            Role.MaxBackdatedVoucherDays is int days ? $"up to {days} day(s)" : null,
            Role.BackdatedVoucherCutoffDate is DateOnly cutoff ? $"not before {cutoff:dd-MMM-yyyy}" : null
        }.Where(x => x is not null));
    /// <summary>
    /// A null rule list counts the same as an empty one.
    /// </summary>
    public string RulesText => (Role.SecurityRules?.Count ?? 0) == 0
        ? "Every screen its permissions open" : "Limited screen by screen";
    /// <summary>
    /// The name test is exact and case-sensitive; any other role counts only through its effective
    /// permissions, inherited ones included.
    /// </summary>
    public bool IsManager => Role.Name == "Owner" ||
        Role.EffectivePermissionKeys.Contains("Vouchers.EditSavedInvoices");
}

/// <summary>One tickable role in a role pick-list.</summary>
public sealed partial class RoleChoice : ObservableObject
{
    public RoleChoice(Guid? id, string name) => (Id, Name) = (id, name);
    public Guid? Id { get; }
    public string Name { get; }
    /// <summary>
    /// The toolkit generates a public IsChecked property from this field, which is why the class is
    /// partial.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;
    public override string ToString() => Name; // the combo shows this
}

/// <summary>One row in the "Access companies" tick-list.</summary>
public sealed partial class CompanyChoice : ObservableObject
{
    public CompanyChoice(Guid id, string name) => (Id, Name) = (id, name);
    public Guid Id { get; }
    public string Name { get; }
    [ObservableProperty] private bool _isChecked;
}

/// <summary>One row in the Users list.</summary>
public sealed class UserRow
{
    public UserRow(UserDto user) => User = user;
    public UserDto User { get; }
    public string FullName => User.FullName;
    /// <summary>The login name. A login made from a mobile number is shown as a note
    /// instead: it is a unique internal tag, not something to show.</summary>
    public string Login => User.Email.EndsWith(
        "@branorel.local",
        System.StringComparison.OrdinalIgnoreCase)
        ? "(sign in by mobile)" : User.Email;
    public string Mobile => User.PhoneNumber ?? string.Empty;
    public string TypeText => User.PartyLedgerId is null ? "Staff" : "Party";
    public string RolesText => User.Roles.Count == 0 ? "(no role)"
        : string.Join(", ", User.Roles.Select(r => r.RoleName));
    public string CompaniesText => User.CompanyAccess.Count == 0 ? "None yet"
        : string.Join(", ", User.CompanyAccess.Select(c => c.CompanyName));
    /// <summary>
    /// Locked wins over the active flag, so a locked user reads "Locked" and counts as inactive
    /// even while marked active.
    /// </summary>
    public string StatusText => User.IsLockedOut ? "Locked" : User.IsActive ? "Active" : "Inactive";
    public bool IsInactive => !User.IsActive || User.IsLockedOut;
    /// <summary>
    /// The stored time is shifted to local time and shown in 12-hour form; no login yet gives
    /// "Never".
    /// </summary>
    public string LastLoginText => User.LastLoginAtUtc is { } d
        ? d.ToLocalTime().ToString("dd-MMM-yyyy hh:mm tt") : "Never";
}

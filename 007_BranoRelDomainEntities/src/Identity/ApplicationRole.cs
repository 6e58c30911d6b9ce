using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Identity;

/// <summary>
/// A role — a named, assignable bundle of <see cref="RolePermission"/> grants.
///
/// <para>
/// Role names are user-defined and may be renamed freely, so nothing in this system may
/// key on a role's name.
/// </para>
/// </summary>
public class ApplicationRole : BaseAuditableEntity
{
    /// <summary>Longest allowed <see cref="Name"/>.</summary>
    public const int NameMax = 100;

    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    /// <summary>
    /// Distinguishes system-defined roles from ordinary user-created ones. System-defined
    /// roles cannot be renamed.
    /// </summary>
    public bool IsSystemDefined { get; private set; }

    /// <summary>
    /// The role this one inherits from. Null for an ordinary role with no base.
    /// </summary>
    public Guid? BaseRoleId { get; private set; }
    public ApplicationRole? BaseRole { get; private set; }

    /// <summary>
    /// The most days (back from today) a user with this role may date a voucher — null
    /// means no limit. Never negative.
    /// </summary>
    public int? MaxBackdatedVoucherDays { get; private set; }

    /// <summary>
    /// A fixed earliest allowable voucher date, used in place of a relative day count.
    /// Null when not set.
    /// </summary>
    public DateOnly? BackdatedVoucherCutoffDate { get; private set; }
    public bool AllowManageWhatsAppNumbers { get; private set; }
    public bool SetPrintVoucherBeforeSaving { get; private set; }
    public bool AllowOverrideTaxDetails { get; private set; }
    public bool ExcludeOnAccountBillAllocations { get; private set; }
    public bool AllowCompanyConnect { get; private set; }
    public bool UseRemoteAuth { get; private set; }

    private readonly List<RolePermission> _rolePermissions = [];
    public IReadOnlyCollection<RolePermission> RolePermissions => _rolePermissions.AsReadOnly();

    private readonly List<RoleSecurityRule> _securityRules = [];
    public IReadOnlyCollection<RoleSecurityRule> SecurityRules => _securityRules.AsReadOnly();

    private readonly List<RoleReportAccess> _allowedReportKeys = [];
    /// <summary>
    /// The "Report Access Only" set — the report keys this role may view.
    /// </summary>
    public IReadOnlyCollection<RoleReportAccess> AllowedReportKeys => _allowedReportKeys.AsReadOnly();

    public bool AllowSaveReportViews { get; private set; } = true;
    public bool AllowDeleteReportViews { get; private set; } = true;

    /// <summary>
    /// EF Core and seed data bypass the constructor, which is how IsSystemDefined rows can be
    /// created without its trim.
    /// </summary>
    private ApplicationRole() { }   // EF Core + seed data

    public ApplicationRole(string name, string? description = null, bool isSystemDefined = false)
    {
        Name = Shared.Guards.Guard.AgainstNullOrWhiteSpace(name).Trim();
        Description = description;
        IsSystemDefined = isSystemDefined;
    }

    public void UpdateDetails(string name, string? description)
    {
        if (IsSystemDefined)
            throw new InvalidOperationException("System-defined roles cannot be renamed.");
        Name = Shared.Guards.Guard.AgainstNullOrWhiteSpace(name).Trim();
        Description = description;
    }

    /// <summary>
    /// Moves <see cref="Name"/> off its slot so a new role can take it, by appending a
    /// " (deleted xxxxxxxx)" suffix built from this role's id — the original name stays
    /// readable. Idempotent: an already-suffixed name is left as it is. Throws for a
    /// <see cref="IsSystemDefined"/> role, like <see cref="UpdateDetails"/>.
    /// </summary>
    public void ReleaseNameForReuse()
    {
        if (IsSystemDefined)
            throw new InvalidOperationException("System-defined roles cannot be renamed.");

        // Uses the first 8 hex digits of the id in "N" format, e.g. " (deleted 3f2a9c1b)", which
        // is 19 characters.
        var suffix = $" (deleted {Id.ToString("N")[..8]})";
        if (Name.EndsWith(suffix, StringComparison.Ordinal)) return;   // idempotent
        // Shorten a name near the length cap so the suffixed result still fits.
        Name = Name.Length + suffix.Length > NameMax ? Name[..(NameMax - suffix.Length)].TrimEnd() : Name;
        Name += suffix;
    }

    /// <summary>
    /// Grants <paramref name="permissionKey"/> — a no-op if this role already
    /// holds it, so callers never need to check for an existing grant first.
    /// </summary>
    public void GrantPermission(string permissionKey)
    {
        // Key comparison is ordinal and case-sensitive, so "Sales.View" and "sales.view" become
        // two grants.
        if (_rolePermissions.Any(p => p.PermissionKey == permissionKey)) return;
        // Id is read at call time; on a new role not yet saved, it may still be the default Guid,
        // depending on how the base entity assigns it.
        _rolePermissions.Add(new RolePermission(Id, permissionKey));
    }

    public void RevokePermission(string permissionKey) =>
        _rolePermissions.RemoveAll(p => p.PermissionKey == permissionKey);

    /// <summary>
    /// Adds <paramref name="reportKey"/> to this role's own allowed-report set — a no-op
    /// if already present, the same way <see cref="GrantPermission"/> is.
    /// </summary>
    public void AllowReportKey(string reportKey)
    {
        // Same ordinal, case-sensitive duplicate check as permissions.
        if (_allowedReportKeys.Any(k => k.ReportKey == reportKey)) return;
        _allowedReportKeys.Add(new RoleReportAccess(Id, reportKey));
    }

    /// <summary>Removes <paramref name="reportKey"/> from this role's own allowed-report set — a no-op if it wasn't there.</summary>
    public void RevokeReportKey(string reportKey) =>
        _allowedReportKeys.RemoveAll(k => k.ReportKey == reportKey);

    /// <summary>
    /// Sets which role this one inherits from. Null for an ordinary role with no base; a
    /// role cannot be its own base.
    /// </summary>
    public void SetBaseRole(Guid? baseRoleId)
    {
        // Only direct self-reference is refused; a chain that loops back through other roles is
        // not checked.
        if (baseRoleId is not null && baseRoleId.Value == Id)
            throw new InvalidOperationException("A role cannot use itself as its base role.");
        BaseRoleId = baseRoleId;
    }

    /// <summary>
    /// Sets this role's backdated-voucher policy (<see cref="MaxBackdatedVoucherDays"/>/
    /// <see cref="BackdatedVoucherCutoffDate"/>) together, since one field alone isn't a
    /// complete state. The day count may not be negative.
    /// </summary>
    public void SetBackdatedVoucherPolicy(int? maxDays, DateOnly? cutoffDate)
    {
        // The "is < 0" pattern lets null through, meaning no limit; both fields can be set at once
        // and neither overrides the other here.
        if (maxDays is < 0)
            throw new InvalidOperationException("Days allowed for back dated vouchers cannot be negative.");
        MaxBackdatedVoucherDays = maxDays;
        BackdatedVoucherCutoffDate = cutoffDate;
    }

    /// <summary>
    /// Sets the remaining non-grant security policy columns as one coherent unit.
    /// </summary>
    public void SetSecurityPolicies(
        bool allowSaveReportViews,
        bool allowDeleteReportViews,
        bool allowManageWhatsAppNumbers,
        bool setPrintVoucherBeforeSaving,
        bool allowOverrideTaxDetails,
        bool excludeOnAccountBillAllocations,
        bool allowCompanyConnect,
        bool useRemoteAuth)
    {
        AllowSaveReportViews = allowSaveReportViews;
        AllowDeleteReportViews = allowDeleteReportViews;
        AllowManageWhatsAppNumbers = allowManageWhatsAppNumbers;
        SetPrintVoucherBeforeSaving = setPrintVoucherBeforeSaving;
        AllowOverrideTaxDetails = allowOverrideTaxDetails;
        ExcludeOnAccountBillAllocations = excludeOnAccountBillAllocations;
        AllowCompanyConnect = allowCompanyConnect;
        UseRemoteAuth = useRemoteAuth;
    }

    /// <summary>
    /// Replaces this role's security-rule set wholesale — distinct from
    /// <see cref="GrantPermission"/>'s per-permission idempotency. Callers supply the
    /// complete rule set.
    /// </summary>
    public void SetSecurityRules(IEnumerable<RoleSecurityRule> rules)
    {
        // The new rules are added after clearing, so passing an empty sequence removes every rule;
        // the rules are neither checked for duplicates nor tied to this role's id here.
        _securityRules.Clear();
        _securityRules.AddRange(rules);
    }
}

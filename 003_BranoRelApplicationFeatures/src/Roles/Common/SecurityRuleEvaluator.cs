/*
 * Decides whether a role may use a named security facility. It walks the role's BaseRoleId chain
 * from the root down to the immediate role, and each role's deny-type and grant-type rules can
 * switch the answer. Owner and system-defined Administrator roles skip every rule. Area checks,
 * checks across several roles, report-key filtering, and the trimming of the permission strings
 * from RoleInheritanceResolver are all built on that one check. Policy flags are read separately
 * from the same chain.
 */
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Roles.Common;

/// <summary>
/// Basic security: hierarchical facility rules with role inheritance (BaseRole).
/// Rules are evaluated from the root base role down to the immediate role, so the immediate role's rules apply last.
/// </summary>
public static class SecurityRuleEvaluator
{
    /// <summary>
    /// Caps GetInheritanceChain at 32 roles, so a very long BaseRoleId chain is cut off. The
    /// visited set there is what stops cycles.
    /// </summary>
    private const int MaxChainDepth = 32;

    public static bool IsAccessAllowed(
        Guid roleId,
        string facilityId,
        SecurityAccessType requestedAccess,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        // A role id missing from the dictionary is denied outright, before any rule is read.
        if (!rolesById.TryGetValue(roleId, out var immediateRole))
            return false;

        // This bypass runs before the chain is built, so deny rules on an Owner or a
        // system-defined Administrator role never take effect.
        if (IsUnrestrictedRole(immediateRole))
            return true;

        var chain = GetInheritanceChain(roleId, rolesById);
        // Access starts allowed, so a chain where no rule matches grants access. Example: the base
        // role denies facility X and the child grants X, so the result is true. If the base grants
        // X and the child denies it, the result is false.
        var allowed = true;

        foreach (var role in chain)
        {
            // SortOrder does not change the outcome here, since Any only asks whether some rule
            // matches. The rights grid's Facility rules and the ready-made roles'
            // VoucherSecurityLevel rules take an access away; their VoucherTypeLevel rules give it
            // back.
            var denies = role.SecurityRules
                .Where(s => s.RuleType is SecurityRuleType.Deny or SecurityRuleType.Facility or SecurityRuleType.VoucherSecurityLevel)
                .OrderBy(s => s.SortOrder)
                .ToList();

            var grants = role.SecurityRules
                .Where(s => s.RuleType is SecurityRuleType.Grant or SecurityRuleType.VoucherTypeLevel)
                .OrderBy(s => s.SortOrder)
                .ToList();

            // Denies are tested before grants within the same role. If a role has both a deny and
            // a grant that match, the grant wins.
            if (denies.Any(rule => MatchesFacilityAndAccess(rule, facilityId, requestedAccess)))
                allowed = false;

            if (grants.Any(rule => MatchesFacilityAndAccess(rule, facilityId, requestedAccess)))
                allowed = true;
        }

        return allowed;
    }

    public static bool IsAreaAllowed(
        Guid roleId,
        string areaFacilityId,
        SecurityAccessType access,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        // An area counts as allowed when the area facility itself passes. Otherwise it passes when
        // at least one catalog facility whose ParentFacilityId equals the area, compared
        // case-insensitively, passes. Only that single level of children is checked here.
        if (IsAccessAllowed(roleId, areaFacilityId, access, rolesById))
            return true;

        var children = SecurityFacilitiesCatalog.All
            .Where(f => string.Equals(f.ParentFacilityId, areaFacilityId, StringComparison.OrdinalIgnoreCase));

        return children.Any(f => IsAccessAllowed(roleId, f.Id, access, rolesById));
    }

    /// <summary>
    /// Owner is matched by name alone. Administrator also needs IsSystemDefined, so a user-made
    /// role named Administrator gets no bypass.
    /// </summary>
    public static bool IsUnrestrictedRole(ApplicationRole role) =>
        role.Name.Equals("Owner", StringComparison.OrdinalIgnoreCase)
        || (role.IsSystemDefined && role.Name.Equals("Administrator", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// One allowing role is enough. Ids absent from the dictionary are skipped rather than treated
    /// as a denial of the whole set.
    /// </summary>
    public static bool IsAllowedForAnyRole(
        IEnumerable<Guid> roleIds,
        string facilityId,
        SecurityAccessType access,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById) =>
        roleIds.Any(id => rolesById.ContainsKey(id) && IsAccessAllowed(id, facilityId, access, rolesById));

    /// <summary>
    /// The facility id is built from the enum name: a category named Sales would give
    /// "Vouchers.Sales". It returns null when the catalog has no such facility.
    /// </summary>
    public static string? VoucherFacility(VoucherCategory category)
    {
        var facility = $"Vouchers.{category}";
        return SecurityFacilitiesCatalog.Exists(facility) ? facility : null;
    }

    /// <summary>
    /// Maps each report facility to the report keys it controls. A key can sit under several
    /// facilities: "cash-daybook" appears under both DayBook and CashBankBook, and
    /// "ledger-cash-book" under both CashBankBook and LedgerVouchers. The lookup on facility ids
    /// ignores case.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> ReportFacilityKeys =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Reports.BalanceSheet"] = ["balance-sheet"],
            ["Reports.ProfitAndLoss"] = ["profit-and-loss", "gp-pl"],
            ["Reports.TrialBalance"] = ["trial-balance"],
            ["Reports.StockSummary"] = ["stock-summary", "stock-group-summary"],
            ["Reports.StockCategorySummary"] = ["stock-category-summary"],
            ["Reports.DayBook"] = ["cash-daybook"],
            ["Reports.CashBankBook"] = ["cash-bank-summary", "ledger-cash-book", "cash-daybook"],
            ["Reports.LedgerVouchers"] = ["ledger-cash-book", "ledger-movement"],
            ["Reports.GroupSummary"] = ["account-group-summary", "group-movement"],
            ["Reports.GroupVouchers"] = ["group-vouchers"],
            ["Reports.SalesRegister"] = ["sales-register", "pos-register", "credit-note-register"],
            ["Reports.PurchaseRegister"] = ["purchase-register", "debit-note-register"],
            ["Reports.JournalRegister"] = ["journal-register", "contra-register", "payment-register", "receipt-register"],
            ["Reports.RatioAnalysis"] = ["ratio-analysis"],
            ["Reports.CashFlow"] = ["cash-flow"],
            ["Reports.FundsFlow"] = ["funds-flow", "profit-fund-movement"],
            ["Reports.GstReports"] = ["gst-summary", "hsn-summary"],
            ["Reports.AuditTrail"] = ["statistics", "cancelled-vouchers"]
        };

    /// <summary>
    /// A null allowed set means no earlier restriction. When filtering is needed, the full
    /// ReportKeysCatalog key list is used in its place.
    /// </summary>
    public static IReadOnlySet<string>? ApplyReportFacilityRules(
        IReadOnlyCollection<Guid> roleIds,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById,
        IReadOnlySet<string>? allowed)
    {
        // With no roles, or with any unrestricted role, the input is returned unchanged, and it
        // may still be null.
        if (roleIds.Count == 0 || roleIds.Any(id => rolesById.TryGetValue(id, out var role) && IsUnrestrictedRole(role)))
            return allowed;

        // View on Reports.All picks the mode. With it, every report starts open and unviewable
        // facilities are subtracted. Without it, only keys from viewable facilities are kept.
        var hasAllRuleSet = IsAllowedForAnyRole(roleIds, "Reports.All", SecurityAccessType.View, rolesById);

        if (hasAllRuleSet)
        {
            // A shared key is blocked if any facility listing it is not viewable by any of the
            // roles. For example, losing DayBook hides "cash-daybook" even when CashBankBook is
            // viewable.
            var blocked = ReportFacilityKeys
                .Where(f => !IsAllowedForAnyRole(roleIds, f.Key, SecurityAccessType.View, rolesById))
                .SelectMany(f => f.Value)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // When nothing is blocked, the input comes back as is, including null.
            if (blocked.Count == 0)
                return allowed;

            return (allowed ?? ReportKeysCatalog.All.Select(k => k.Key).ToHashSet(StringComparer.OrdinalIgnoreCase))
                .Where(k => !blocked.Contains(k))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // In this mode a shared key survives if any facility listing it is viewable. Catalog keys
        // that no ReportFacilityKeys entry lists are dropped here, while the blocked mode keeps
        // them.
        var permitted = ReportFacilityKeys
            .Where(f => IsAllowedForAnyRole(roleIds, f.Key, SecurityAccessType.View, rolesById))
            .SelectMany(f => f.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var source = allowed ?? ReportKeysCatalog.All.Select(k => k.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return source.Where(permitted.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static bool MatchesFacilityAndAccess(
        RoleSecurityRule rule,
        string facilityId,
        SecurityAccessType requestedAccess)
    {
        // A rule matches when its facility, compared case-insensitively, appears in the hierarchy
        // the catalog returns for the requested facility. The access type must also cover the
        // request.
        var hierarchy = SecurityFacilitiesCatalog.GetHierarchy(facilityId);
        if (!hierarchy.Contains(rule.Facility, StringComparer.OrdinalIgnoreCase))
            return false;

        return DoesAccessTypeCover(rule.AccessType, requestedAccess);
    }

    public static bool DoesAccessTypeCover(SecurityAccessType ruleAccess, SecurityAccessType requestedAccess)
    {
        // A ViewWithRights rule covers every request. It is also the only rule that covers a
        // ViewWithRights request besides an exact match.
        if (ruleAccess == SecurityAccessType.ViewWithRights)
            return true;

        if (ruleAccess == requestedAccess)
            return true;

        // ViewAndModify covers View, Modify, Create and an exact ViewAndModify request.
        if (ruleAccess == SecurityAccessType.ViewAndModify
            && (requestedAccess == SecurityAccessType.View
                || requestedAccess == SecurityAccessType.Modify
                || requestedAccess == SecurityAccessType.Create))
            return true;

        // ViewAndPrint covers View, Print and Export, but unlike ViewAndModify it does not cover
        // Create.
        if (ruleAccess == SecurityAccessType.ViewAndPrint
            && (requestedAccess == SecurityAccessType.View
                || requestedAccess == SecurityAccessType.Print
                || requestedAccess == SecurityAccessType.Export))
            return true;

        // Any other pair fails. For example, a View rule does not cover Modify, and a Delete
        // request is met only by Delete or ViewWithRights.
        return false;
    }

    /// <summary>Root base role first, following the <see cref="ApplicationRole.BaseRoleId"/> chain down to the immediate role last.</summary>
    public static List<ApplicationRole> GetInheritanceChain(
        Guid roleId,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        // The chain is collected from the immediate role upward and reversed at the end. A role
        // missing from the dictionary returns an empty list.
        var chain = new List<ApplicationRole>();
        var visited = new HashSet<Guid>();
        Guid? currentId = roleId;

        for (var depth = 0; currentId.HasValue && depth < MaxChainDepth; depth++)
        {
            // The walk stops on a repeated id or an unknown base role and keeps what it has
            // gathered. Example: A with base B whose base is A gives [A, B], and after reversal
            // [B, A].
            if (!visited.Add(currentId.Value) || !rolesById.TryGetValue(currentId.Value, out var role))
                break;

            chain.Add(role);
            currentId = role.BaseRoleId;
        }

        chain.Reverse();
        return chain;
    }

    /// <summary>
    /// Starts from the permission strings resolved through the inheritance chain and only removes
    /// entries. It never adds one the resolver did not give.
    /// </summary>
    public static IReadOnlySet<string> ResolveEffectivePermissions(
        Guid roleId,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        // An unknown role gets an empty set.
        if (!rolesById.TryGetValue(roleId, out var immediate))
            return new HashSet<string>();

        var fromRules = RoleInheritanceResolver.ResolveEffectivePermissions(roleId, rolesById);
        // The copy ignores case, so the removals below match whatever casing the resolver returns.
        var effective = new HashSet<string>(fromRules, StringComparer.OrdinalIgnoreCase);

        if (IsUnrestrictedRole(immediate))
            return effective;

        if (!IsAreaAllowed(roleId, "Reports.All", SecurityAccessType.View, rolesById))
            effective.Remove("Reports.View");

        if (!IsAreaAllowed(roleId, "Vouchers.All", SecurityAccessType.Create, rolesById))
            effective.Remove("Vouchers.Create");

        if (!IsAreaAllowed(roleId, "Vouchers.All", SecurityAccessType.Modify, rolesById))
        {
            effective.Remove("Vouchers.Alter");
        }

        // Delete and EditSavedInvoices need both ViewWithRights and Modify on the voucher area.
        // When both pass, Delete still needs Delete access on its own.
        if (!IsAreaAllowed(roleId, "Vouchers.All", SecurityAccessType.ViewWithRights, rolesById)
            || !IsAreaAllowed(roleId, "Vouchers.All", SecurityAccessType.Modify, rolesById))
        {
            effective.Remove("Vouchers.Delete");
            effective.Remove("Vouchers.EditSavedInvoices");
        }
        else if (!IsAreaAllowed(roleId, "Vouchers.All", SecurityAccessType.Delete, rolesById))
        {
            effective.Remove("Vouchers.Delete");
        }

        // Without voucher View, every voucher permission goes, including those the earlier steps
        // kept.
        if (!IsAreaAllowed(roleId, "Vouchers.All", SecurityAccessType.View, rolesById))
        {
            effective.Remove("Vouchers.View");
            effective.Remove("Vouchers.Create");
            effective.Remove("Vouchers.Alter");
            effective.Remove("Vouchers.Delete");
            effective.Remove("Vouchers.Approve");
            effective.Remove("Vouchers.EditSavedInvoices");
        }

        // Manage survives if either Create or Modify passes. The later View check removes Manage
        // as well.
        if (!IsAreaAllowed(roleId, "Masters.Accounts", SecurityAccessType.Create, rolesById)
            && !IsAreaAllowed(roleId, "Masters.Accounts", SecurityAccessType.Modify, rolesById))
        {
            effective.Remove("AccountGroups.Manage");
            effective.Remove("Ledgers.Manage");
        }

        if (!IsAreaAllowed(roleId, "Masters.Accounts", SecurityAccessType.View, rolesById))
        {
            effective.Remove("AccountGroups.View");
            effective.Remove("Ledgers.View");
            effective.Remove("AccountGroups.Manage");
            effective.Remove("Ledgers.Manage");
        }

        // These checks use the exact facility rather than the area, so child facilities are not
        // consulted. Ledgers.Manage can be removed here even after passing the Masters.Accounts
        // step.
        if (!IsAccessAllowed(roleId, "Masters.Ledgers", SecurityAccessType.Create, rolesById)
            && !IsAccessAllowed(roleId, "Masters.Ledgers", SecurityAccessType.Modify, rolesById))
        {
            effective.Remove("Ledgers.Manage");
        }

        if (!IsAccessAllowed(roleId, "Masters.AccountGroups", SecurityAccessType.Create, rolesById)
            && !IsAccessAllowed(roleId, "Masters.AccountGroups", SecurityAccessType.Modify, rolesById))
        {
            effective.Remove("AccountGroups.Manage");
        }

        if (!IsAccessAllowed(roleId, "Masters.CostCentres", SecurityAccessType.Create, rolesById)
            && !IsAccessAllowed(roleId, "Masters.CostCentres", SecurityAccessType.Modify, rolesById))
        {
            effective.Remove("CostCentres.Manage");
        }

        if (!IsAreaAllowed(roleId, "Masters.Inventory", SecurityAccessType.Create, rolesById)
            && !IsAreaAllowed(roleId, "Masters.Inventory", SecurityAccessType.Modify, rolesById))
        {
            effective.Remove("Inventory.Manage");
        }

        if (!IsAreaAllowed(roleId, "Masters.Inventory", SecurityAccessType.View, rolesById))
        {
            effective.Remove("Inventory.View");
            effective.Remove("Inventory.Manage");
        }

        if (!IsAccessAllowed(roleId, "Admin.Company", SecurityAccessType.Create, rolesById)
            && !IsAccessAllowed(roleId, "Admin.Company", SecurityAccessType.Modify, rolesById))
        {
            effective.Remove("Companies.Manage");
        }

        // Administration permissions ask for ViewWithRights, which only a ViewWithRights rule
        // covers.
        if (!IsAccessAllowed(roleId, "Admin.Security", SecurityAccessType.ViewWithRights, rolesById))
        {
            effective.Remove("Users.Manage");
            effective.Remove("Roles.Manage");
        }

        if (!IsAccessAllowed(roleId, "Admin.Settings", SecurityAccessType.ViewWithRights, rolesById))
            effective.Remove("SystemUpdate.Manage");

        if (!IsAccessAllowed(roleId, "Admin.DataImport", SecurityAccessType.ViewWithRights, rolesById))
            effective.Remove("DataImport.Manage");

        if (!IsAccessAllowed(roleId, "Admin.BarcodePrinting", SecurityAccessType.ViewWithRights, rolesById))
            effective.Remove("BarcodePrinting.Manage");

        return effective;
    }

    /// <summary>
    /// Resolves per-role policy flags. Unlike rule evaluation, every role in the chain overwrites
    /// all eight flags, and the immediate role is always last in its own chain. The result is
    /// therefore the immediate role's own values.
    /// </summary>
    public static (
        bool AllowSaveReportViews,
        bool AllowDeleteReportViews,
        bool AllowManageWhatsAppNumbers,
        bool SetPrintVoucherBeforeSaving,
        bool AllowOverrideTaxDetails,
        bool ExcludeOnAccountBillAllocations,
        bool AllowCompanyConnect,
        bool UseRemoteAuth) ResolveSecurityPolicies(
        Guid roleId,
        IReadOnlyDictionary<Guid, ApplicationRole> rolesById)
    {
        // An unknown role gets the same defaults the variables below start with: both report-view
        // flags on and the rest off.
        if (!rolesById.TryGetValue(roleId, out _))
            return (true, true, false, false, false, false, false, false);

        var chain = GetInheritanceChain(roleId, rolesById);
        var saveReportViews = true;
        var deleteReportViews = true;
        var whatsApp = false;
        var printBeforeSave = false;
        var overrideTax = false;
        var excludeOnAccount = false;
        var companyConnect = false;
        var useRemoteAuth = false;

        foreach (var role in chain)
        {
            // Each assignment replaces the previous role's value, whether it is true or false, so
            // a base role's setting never survives into the result.
            saveReportViews = role.AllowSaveReportViews;
            deleteReportViews = role.AllowDeleteReportViews;
            whatsApp = role.AllowManageWhatsAppNumbers;
            printBeforeSave = role.SetPrintVoucherBeforeSaving;
            overrideTax = role.AllowOverrideTaxDetails;
            excludeOnAccount = role.ExcludeOnAccountBillAllocations;
            companyConnect = role.AllowCompanyConnect;
            useRemoteAuth = role.UseRemoteAuth;
        }

        return (saveReportViews, deleteReportViews, whatsApp, printBeforeSave, overrideTax,
            excludeOnAccount, companyConnect, useRemoteAuth);
    }
}

/*
 * Defines the staff permission keys as strings of the form Area.Action. Four areas have named
 * constants in nested classes for code to reference. All lists every staff key, using those
 * constants where they exist and string literals for the rest, so it is the one place that
 * enumerates the full set.
 */
namespace BranoRel.Shared.Constants;

/// <summary>
/// The staff permission keys (<c>&lt;Area&gt;.&lt;Action&gt;</c>) that roles grant and endpoints demand.
/// The branch-sync key and the party-portal keys are not staff permissions: they belong to their
/// own kinds of token, so they are not in <see cref="All"/>.
/// </summary>
public static class Permissions
{
    /// <summary>
    /// All is written out by hand and is not built from these nested classes, so a key added here
    /// is missing from All until it is also listed there.
    /// </summary>
    public static class Companies
    {
        public const string View = "Companies.View";
        public const string Manage = "Companies.Manage";
    }

    public static class Reports
    {
        public const string View = "Reports.View";
        public const string Manage = "Reports.Manage";
    }

    public static class BarcodePrinting
    {
        public const string View = "BarcodePrinting.View";
        public const string Manage = "BarcodePrinting.Manage";
    }

    /// <summary>
    /// Vouchers is the only nested area with actions beyond View and Manage. EditSavedInvoices is a
    /// key of its own, separate from Alter.
    /// </summary>
    public static class Vouchers
    {
        public const string View = "Vouchers.View";
        public const string Create = "Vouchers.Create";
        public const string Alter = "Vouchers.Alter";
        public const string Delete = "Vouchers.Delete";
        public const string Approve = "Vouchers.Approve";
        public const string EditSavedInvoices = "Vouchers.EditSavedInvoices";
    }

    /// <summary>Every staff permission key.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        "AccountGroups.View", "AccountGroups.Manage",
        "AuditLog.View",
        BarcodePrinting.View, BarcodePrinting.Manage,
        "Branches.View", "Branches.Manage", "Branches.Enroll",
        Companies.View, Companies.Manage,
        "Contacts.View", "Contacts.Manage",
        "CostCentres.View", "CostCentres.Manage",
        "DataImport.Manage",
        "InterBranchTransfers.View", "InterBranchTransfers.Manage",
        "Inventory.View", "Inventory.Manage",
        "Ledgers.View", "Ledgers.Manage",
        "Loyalty.View", "Loyalty.Manage",
        "MasterDistribution.View", "MasterDistribution.Manage",
        "Masters.View", "Masters.Manage",
        "PaymentApprovals.View", "PaymentApprovals.Propose", "PaymentApprovals.Approve", "PaymentApprovals.ManageSettings",
        "RecycleBin.View", "RecycleBin.Restore", "RecycleBin.Purge",
        Reports.View, Reports.Manage,
        "Roles.Manage",
        "Salesmen.View", "Salesmen.Manage",
        "SystemUpdate.Manage",
        "Users.Manage",
        Vouchers.View, Vouchers.Create, Vouchers.Alter, Vouchers.Delete, Vouchers.Approve, Vouchers.EditSavedInvoices,
    ];
}

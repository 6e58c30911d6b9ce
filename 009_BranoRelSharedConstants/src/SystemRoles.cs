/*
 * Role names held as string constants, grouped as installation roles, HQ and branch roles, and
 * party roles for customers and vendors.
 */
namespace BranoRel.Shared.Constants;

public static class SystemRoles
{
    public const string Owner = "Owner";
    public const string Administrator = "Administrator";
    public const string Accountant = "Accountant";
    public const string DataEntryOperator = "DataEntryOperator";
    public const string Auditor = "Auditor";
    /// <summary>
    /// Several values contain spaces and so differ from their field names; comparisons are made
    /// against the value, such as "Billing Staff".
    /// </summary>
    public const string BillingStaff = "Billing Staff";
    public const string StoreManager = "Store Manager";
    public const string Salesman = "Salesman";
    public const string DispatchManager = "Dispatch Manager";

    public const string HqSuperAdmin = "HQ Super Administrator";
    public const string HqMasterDataManager = "HQ Master Data Manager";
    public const string BranchAdministrator = "Branch Administrator";
    public const string BranchSyncAgent = "Branch Sync Agent";

    public const string PartyCustomer = "PartyCustomer";
    public const string PartyVendor = "PartyVendor";
}

/*
 * Enums shared across the domain for accounting, inventory costing, loyalty, security, and branch
 * sync and transfer lifecycles. SecurityAccessType, SecurityRuleType and GroupNature declare alias
 * members that reuse another member's value, so an alias and its target compare equal, cannot both
 * be case labels in one switch, and converting such a value to text yields only one of its names.
 * The later enums without explicit values number from 0 in declaration order, so their first
 * member is also the default value and inserting or reordering members shifts the numbers of those
 * that follow.
 */
namespace BranoRel.Domain.Enums;

public enum BalanceType { Debit = 1, Credit = 2 }
public enum SecurityAccessType
{
    FullAccess = 1,
    Alter = 2,
    Create = 3,
    CreateAlter = 4,
    Display = 5,
    DisplayPrintExportShare = 6,
    Preview = 7,
    PrintExportShare = 8,
    Delete = 9,
    // Names the application layer uses for the same tiers.
    View = Display,
    Read = Display,
    Modify = Alter,
    Update = Alter,
    ViewWithRights = FullAccess,
    ViewAndModify = CreateAlter,
    ViewAndPrint = DisplayPrintExportShare,
    DisplayPrintExport = DisplayPrintExportShare,
    Print = PrintExportShare,
    Export = PrintExportShare,
    PrintExport = PrintExportShare,
    DeleteCancel = Delete,
    /// <summary>
    /// Resumes at 10 after Delete's 9 because the aliases above add no new values; any new tier
    /// needs an unused number or it becomes another alias.
    /// </summary>
    Hide = 10,
    OpenExistingVoucher = 11,
    Voucher = 12
}
public enum SecurityRuleType
{
    Disallow = 1,
    Allow = 2,
    /// <summary>
    /// Deny and Grant are aliases of Disallow and Allow, so Facility continues at 3.
    /// </summary>
    Deny = Disallow,
    Grant = Allow,
    Facility = 3,
    VoucherTypeLevel = 4,
    VoucherSecurityLevel = 5
}

public enum VoucherNumberingMethod
{
    Automatic = 1,
    Manual = 2,
    AutomaticAutoAdvance = 3,
    MultiUserAutomatic = 4
}

public enum VoucherCategory
{
    Contra = 1,
    Payment = 2,
    Receipt = 3,
    Journal = 4,
    Sales = 5,
    Purchase = 6,
    DebitNote = 7,
    CreditNote = 8,
    SalesOrder = 9,
    PurchaseOrder = 10,
    Quotation = 11,
    DeliveryNote = 12,
    ReceiptNote = 13,
    RejectionIn = 14,
    RejectionOut = 15,
    StockJournal = 16,
    ManufacturingJournal = 17,
    PhysicalStock = 18,
    PosInvoice = 19,
    JobWorkIn = 20,
    JobWorkOut = 21,
    MaterialIn = 22,
    MaterialOut = 23,
    ReversingJournal = 24,
    Memorandum = 25
}

public enum VoucherStatus
{
    Draft = 1,
    PendingApproval = 2,
    Approved = 3,
    Posted = 4,
    Cancelled = 5,
    Rejected = 6
}

public enum GroupNature
{
    Assets = 1,
    Liabilities = 2,
    Income = 3,
    Expenses = 4,
    /// <summary>
    /// Singular aliases share the plural members' values, so Asset equals Assets.
    /// </summary>
    Asset = Assets,
    Liability = Liabilities,
    Expense = Expenses
}

public enum StockValuationMethod
{
    Fifo = 1,
    Lifo = 2,
    WeightedAverage = 3,
    StandardCost = 4
}

// Stock-item costing methods, alongside the legacy StockValuationMethod.
public enum StockCostingMethod
{
    /// <summary>
    /// Fifo is 4 here but 1 in StockValuationMethod, so the two enums cannot be converted into each
    /// other by casting the number.
    /// </summary>
    MovingAverage = 1,
    AvgCost = 2,
    MonthlyAvgCost = 3,
    Fifo = 4,
    FifoPerpetual = 5,
    LifoAnnual = 6,
    LifoPerpetual = 7,
    LastPurchaseCost = 8,
    StdCost = 9,
    AtZeroCost = 10,
}

// Valuation basis for material lines in production costing.
public enum ProductionCostBasis
{
    ActualMaterialCost = 1,
    JournalRate        = 2,
}

// Basis for calculating loyalty points.
public enum PointCalculationBasis
{
    SaleValue = 1,
    GrossProfit = 2,
    GpPercentTierByItemGroup = 3,
    GpPercentTierWholeInvoice = 4,
}

public enum BranchActivationStatus
{
    /// <summary>
    /// No explicit values, so Pending is 0 and is the value an unset field holds.
    /// </summary>
    Pending,
    Active,
    Suspended,
    Decommissioned,
}

// ---------------------------------------------------------------------------
// Sync transport event lifecycle.
// ---------------------------------------------------------------------------
public enum SyncEventStatus
{
    Pending,
    InProgress,
    Acknowledged,
    Failed,
    DeadLetter,
}

// ---------------------------------------------------------------------------
// Master-data package and delivery statuses.
// ---------------------------------------------------------------------------
public enum MasterPackageStatus
{
    Draft,
    Published,
    Superseded,
}

public enum MasterDeliveryStatus
{
    Pending,
    Delivered,
    Acknowledged,
    Failed,
}

// ---------------------------------------------------------------------------
// Edit-after-approval modes for sales invoices.
// ---------------------------------------------------------------------------
public enum InvoiceEditApprovalMode
{
    /// <summary>
    /// Off is 0, so an unset mode means edits after approval need no manager check.
    /// </summary>
    Off,
    ManagerPassword,
    ManagerOtp,
    ManagerPasswordOrOtp,
}

// ---------------------------------------------------------------------------
// Inter-branch stock transfer lifecycle.
// ---------------------------------------------------------------------------
public enum InterBranchTransferStatus
{
    /// <summary>
    /// Draft is 0 and therefore the default; Rejected and Cancelled come after the forward steps.
    /// </summary>
    Draft,
    Submitted,
    Approved,
    Dispatched,
    InTransit,
    Received,
    Reconciled,
    Rejected,
    Cancelled,
}

// ---------------------------------------------------------------------------
// Bill-wise reference type on a voucher line.
// ---------------------------------------------------------------------------
public enum BillRefType
{
    /// <summary>
    /// Starts at 1, so a zero value matches no reference type.
    /// </summary>
    NewReference = 1,
    AgainstReference = 2,
    Advance = 3,
    OnAccount = 4,
}

// ---------------------------------------------------------------------------
// Cost basis for margin calculation.
// ---------------------------------------------------------------------------
public enum MarginCostingMethod
{
    /// <summary>
    /// WeightedAverage is 2 here but 3 in StockValuationMethod, so values from the two enums must
    /// not be mixed by number.
    /// </summary>
    Fifo = 1,
    WeightedAverage = 2,
    LastPurchase = 3,
    ItemMasterRate = 4,
}

/*
 * Holds one company as a single serialisable tree: a flat header, one list per master kind, and
 * the vouchers. Masters carry their Id. Records that depend on them, such as voucher lines, item
 * lines, price-list items and BOM entries, point back through Guid fields rather than nested
 * objects, so those Ids must stay consistent between lists. Lines, bill allocations, price lists,
 * price-list items, bills of material and their components carry no Id of their own and exist only
 * inside their owner. Every collection starts as an empty list rather than null.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Companies.Dtos;

/// <summary>
/// A whole company as one portable document: the company header and every master and voucher,
/// masters keeping their Ids so vouchers, price-list items and BOM components can refer to them.
/// Serialised (and encrypted) into a backup file; read back by restore and preview.
/// </summary>
public class CompanyBackupDto
{
    /// <summary>
    /// Defaults to an empty string, so a backup that never sets it serialises an empty version, not
    /// null.
    /// </summary>
    public string ExportVersion { get; set; } = string.Empty;
    public DateTime ExportedAtUtc { get; set; }
    public string ApplicationName { get; set; } = string.Empty;
    /// <summary>The newest voucher activity at export time; null when the company has no vouchers.</summary>
    public DateTime? LastTransactionAtUtc { get; set; }
    /// <summary>
    /// Starts as an empty header, so code reading Company on a newly built backup does not meet
    /// null.
    /// </summary>
    public CompanyBackupHeader Company { get; set; } = new();
    public List<BackupAccountGroup> AccountGroups { get; set; } = new();
    public List<BackupLedger> Ledgers { get; set; } = new();
    public List<BackupUnit> Units { get; set; } = new();
    public List<BackupStockItemGroup> StockItemGroups { get; set; } = new();
    public List<BackupStockCategory> StockCategories { get; set; } = new();
    public List<BackupStockItem> StockItems { get; set; } = new();
    public List<BackupVoucherType> VoucherTypes { get; set; } = new();
    /// <summary>
    /// Each voucher holds its own ledger lines and item lines. Its VoucherTypeId and PartyLedgerId
    /// point into VoucherTypes and Ledgers by Id.
    /// </summary>
    public List<BackupVoucher> Vouchers { get; set; } = new();
    /// <summary>
    /// Price lists and bills of material have no Id field. They reach the masters only through the
    /// stock item Ids inside them.
    /// </summary>
    public List<BackupPriceList> PriceLists { get; set; } = new();
    public List<BackupBillOfMaterial> BillOfMaterials { get; set; } = new();
}

/// <summary>
/// A flat record with no nested lists: identity, tax numbers, base currency, book dates and the
/// feature switches as plain booleans.
/// </summary>
public class CompanyBackupHeader
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? MailingName { get; set; }
    public string? Address { get; set; }
    public string? State { get; set; }
    public string Country { get; set; } = string.Empty;
    public string? PinCode { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public string? Tan { get; set; }
    public string? Cin { get; set; }
    public string BaseCurrencySymbol { get; set; } = string.Empty;
    public string BaseCurrencyCode { get; set; } = string.Empty;
    public DateOnly BooksBeginningFrom { get; set; }
    public DateOnly CurrentFinancialYearFrom { get; set; }
    public bool IsGstEnabled { get; set; }
    public bool IsTdsEnabled { get; set; }
    public bool IsTcsEnabled { get; set; }
    public bool IsPayrollEnabled { get; set; }
    public bool IsCostCentresEnabled { get; set; }
    public bool IsBatchTrackingEnabled { get; set; }
    public bool IsMultiCurrencyEnabled { get; set; }
}

/// <summary>
/// ParentGroupId is nullable, so a group can be stored without a parent. Ledgers name their group
/// through AccountGroupId.
/// </summary>
public class BackupAccountGroup
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid? ParentGroupId { get; set; }
    public GroupNature Nature { get; set; }
    /// <summary>
    /// Uses the same BalanceType as a ledger's OpeningBalanceType and a voucher line's Side.
    /// </summary>
    public BalanceType NormalBalance { get; set; }
    public bool IsSystemDefined { get; set; }
    public bool AffectsGrossProfit { get; set; }
}

public class BackupLedger
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Not nullable: every ledger in a backup names an account group.
    /// </summary>
    public Guid AccountGroupId { get; set; }
    /// <summary>
    /// The opening amount travels with a separate side held in OpeningBalanceType.
    /// </summary>
    public decimal OpeningBalance { get; set; }
    public BalanceType OpeningBalanceType { get; set; }
    public bool IsBillWiseTrackingEnabled { get; set; }
    public bool IsCostCentresApplicable { get; set; }
    public string? Address { get; set; }
    public string? State { get; set; }
    public string? PinCode { get; set; }
    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public string? BankName { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankIfsc { get; set; }
    public string? BankBranch { get; set; }
    public bool IsActive { get; set; }
    public string? Alias { get; set; }
    public decimal? CreditLimit { get; set; }
    public int? CreditPeriodDays { get; set; }
    public bool IsInterestApplicable { get; set; }
    /// <summary>
    /// A nullable enum, so a ledger with no registration type keeps null here rather than the
    /// enum's default value.
    /// </summary>
    public GstRegistrationType? GstRegistrationType { get; set; }
    public decimal? GstRatePercent { get; set; }
    public bool IsTdsDeductable { get; set; }
    public string? TdsSection { get; set; }
    public decimal? TdsRatePercent { get; set; }
    public bool IsTcsCollectable { get; set; }
    public string? TcsSection { get; set; }
    public decimal? TcsRatePercent { get; set; }
    public string? ContactPerson { get; set; }
    public string? Country { get; set; }
    public string? Website { get; set; }
    public string? Industry { get; set; }
    public string? CrmStatus { get; set; }
    public string? CustomerSubgroup { get; set; }
    public string? AssignedExecutive { get; set; }
}

/// <summary>
/// Stock items refer to units by Id through UnitId and AlternateUnitId.
/// </summary>
public class BackupUnit
{
    public Guid Id { get; set; }
    public string Symbol { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int DecimalPlaces { get; set; }
}

public class BackupStockItemGroup
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Like account groups, stock groups and categories nest through a nullable parent Id.
    /// </summary>
    public Guid? ParentGroupId { get; set; }
}

public class BackupStockCategory
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public Guid? ParentCategoryId { get; set; }
    public string? ProductType { get; set; }
}

/// <summary>
/// Links to up to four other masters by Guid: its unit, which is required, and an alternate unit,
/// an item group and a stock category, which are optional.
/// </summary>
public class BackupStockItem
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid UnitId { get; set; }
    public string? Aliases { get; set; }
    public string? PartNumber { get; set; }
    public string? Barcode { get; set; }
    public string? HsnCode { get; set; }
    public decimal? GstRatePercent { get; set; }
    public Guid? ItemGroupId { get; set; }
    public decimal SalesRate { get; set; }
    public decimal PurchaseRate { get; set; }
    /// <summary>
    /// Opening quantity and rate are kept as two values; no opening stock value is stored.
    /// </summary>
    public decimal OpeningStockQty { get; set; }
    public decimal OpeningStockRate { get; set; }
    public bool IsActive { get; set; }
    public decimal? Mrp { get; set; }
    public decimal ReorderLevel { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public Guid? StockCategoryId { get; set; }
    public string? ProductType { get; set; }
    /// <summary>
    /// The conversion factor sits beside the alternate unit; both are nullable for an item with no
    /// second unit.
    /// </summary>
    public Guid? AlternateUnitId { get; set; }
    public decimal? AlternateUnitConversionFactor { get; set; }
    /// <summary>
    /// Nullable, so an item with no costing method of its own keeps null.
    /// </summary>
    public StockCostingMethod? CostingMethod { get; set; }
    /// <summary>
    /// Standard costs are carried as raw JSON text, with no typed shape in the backup.
    /// </summary>
    public string? StandardCostsJson { get; set; }
    public bool IsFavorite { get; set; }
}

/// <summary>
/// The numbering settings are carried whole, CurrentNumber included next to StartingNumber, so the
/// counter's state travels with the type and not just its starting point.
/// </summary>
public class BackupVoucherType
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public VoucherCategory Category { get; set; }
    public VoucherNumberingMethod NumberingMethod { get; set; }
    /// <summary>
    /// Prefix and Suffix default to empty strings, not null.
    /// </summary>
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
    public int StartingNumber { get; set; }
    public int CurrentNumber { get; set; }
    public int NumberWidth { get; set; }
    public bool FillWithZero { get; set; }
    public bool IsSystemDefined { get; set; }
    public bool IsDefault { get; set; }
    public bool ResetNumberingEachFinancialYear { get; set; }
    public bool IsActive { get; set; }
    public bool IsApprovalRequired { get; set; }
    public bool IsNarrationMandatory { get; set; }
    public string? Abbreviation { get; set; }
    public string? PrintTitle { get; set; }
    public string? Declaration { get; set; }
    public string? Jurisdiction { get; set; }
}

/// <summary>
/// Only VoucherTypeId is required; PartyLedgerId is optional. Buyer, consignee, e-invoice, dispatch
/// and transport details are flat nullable fields on the voucher itself.
/// </summary>
public class BackupVoucher
{
    public Guid Id { get; set; }
    public Guid VoucherTypeId { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public DateOnly VoucherDate { get; set; }
    public string? Narration { get; set; }
    public string? ReferenceNumber { get; set; }
    public VoucherStatus Status { get; set; }
    public string? Irn { get; set; }
    public Guid? PartyLedgerId { get; set; }
    public string? BuyerName { get; set; }
    public string? BuyerAddress { get; set; }
    public string? BuyerState { get; set; }
    public string? BuyerGstin { get; set; }
    public string? BuyerPincode { get; set; }
    public string? BuyerPhoneNumber { get; set; }
    public bool ShipToSameAsBuyer { get; set; }
    public string? ConsigneeName { get; set; }
    public string? ConsigneeAddress { get; set; }
    public string? ConsigneeState { get; set; }
    public string? ConsigneeGstin { get; set; }
    public string? ConsigneePincode { get; set; }
    public string? ConsigneePhoneNumber { get; set; }
    public string? IrnAckNo { get; set; }
    public DateOnly? IrnAckDate { get; set; }
    public string? IrnQrCode { get; set; }
    public string? CashierName { get; set; }
    public DateOnly? ApplicableDate { get; set; }
    public string? DispatchFromAddress { get; set; }
    public string? DispatchFromPincode { get; set; }
    public string? DispatchFromState { get; set; }
    public string? TransportMode { get; set; }
    public string? VehicleNumber { get; set; }
    public string? VehicleType { get; set; }
    public string? TransporterId { get; set; }
    public string? TransporterName { get; set; }
    public string? TransportDocNo { get; set; }
    public DateOnly? TransportDocDate { get; set; }
    public decimal? DistanceKm { get; set; }
    /// <summary>
    /// Ledger lines and item lines are separate lists, and either may be empty.
    /// </summary>
    public List<BackupVoucherLine> Lines { get; set; } = new();
    public List<BackupVoucherItemLine> ItemLines { get; set; } = new();
}

/// <summary>
/// Has no Id; a line belongs to the voucher whose list holds it and names its ledger by LedgerId.
/// </summary>
public class BackupVoucherLine
{
    public Guid LedgerId { get; set; }
    /// <summary>
    /// The side is kept apart from Amount and uses the same BalanceType as ledger opening balances.
    /// </summary>
    public BalanceType Side { get; set; }
    public decimal Amount { get; set; }
    public string? Narration { get; set; }
    /// <summary>
    /// Bill allocations nest under their own line rather than under the voucher.
    /// </summary>
    public List<BackupBillAllocation> BillAllocations { get; set; } = new();
}

public class BackupBillAllocation
{
    /// <summary>
    /// BillReference defaults to an empty string. DueDate is nullable, so an allocation may carry
    /// no due date.
    /// </summary>
    public BillRefType RefType { get; set; }
    public string BillReference { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public DateOnly? DueDate { get; set; }
}

/// <summary>
/// Direction is a flag, IsInward, rather than a signed quantity. Amount is stored alongside
/// Quantity and Rate rather than derived from them.
/// </summary>
public class BackupVoucherItemLine
{
    public Guid StockItemId { get; set; }
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
    public string? Narration { get; set; }
    public bool IsInward { get; set; }
}

public class BackupPriceList
{
    /// <summary>
    /// SlabsJson is raw JSON text, and each item of the list names a slab by SlabName.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string SlabsJson { get; set; } = string.Empty;
    /// <summary>
    /// Both dates are nullable DateTime values, unlike the DateOnly dates used on vouchers.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public List<BackupPriceListItem> Items { get; set; } = new();
}

public class BackupPriceListItem
{
    public Guid StockItemId { get; set; }
    public string SlabName { get; set; } = string.Empty;
    public decimal Rate { get; set; }
}

/// <summary>
/// StockItemId names the item the bill belongs to; each component names its own item through
/// ComponentStockItemId.
/// </summary>
public class BackupBillOfMaterial
{
    public Guid StockItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal OutputQuantity { get; set; }
    public List<BackupBomComponent> Components { get; set; } = new();
}

/// <summary>
/// Has no Id of its own and exists only inside its bill's Components list.
/// </summary>
public class BackupBomComponent
{
    public Guid ComponentStockItemId { get; set; }
    public decimal Quantity { get; set; }
    public string? Notes { get; set; }
}

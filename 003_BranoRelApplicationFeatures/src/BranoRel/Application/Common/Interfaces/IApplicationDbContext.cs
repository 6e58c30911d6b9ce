/*
 * Declares the application layer's view of the EF Core database context: one DbSet per persisted
 * entity type from the accounting, inventory, identity, loyalty, multi-branch, notification,
 * payment and other imported namespaces, plus the change tracker, database facade and save method.
 * Handlers query and stage changes through the DbSet properties, and EF Core records those changes
 * in the shared ChangeTracker. Nothing reaches the database until SaveChangesAsync runs. Writes
 * that must succeed or fail together can open a transaction through Database. It extends
 * IErpDbContext, so members declared there are available through this interface too.
 */
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Domain.Entities.Groups;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Domain.Entities.Payments;
using BranoRel.Domain.Entities.Pos;
using BranoRel.Domain.Entities.PartyPortal;
using BranoRel.Domain.Entities.Printing;
using BranoRel.Domain.Entities.Reports;
using BranoRel.Domain.Entities.Service;
using BranoRel.Domain.Entities.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// An implementing class must supply every member here as well as those of IErpDbContext. A new
/// entity type becomes reachable through this interface only once a DbSet for it is declared here
/// and implemented on the concrete context.
/// </summary>
public interface IApplicationDbContext : IErpDbContext
{
    /// <summary>
    /// Each set has only a getter, so callers cannot replace a set. They query, add and remove
    /// entities through it.
    /// </summary>
    DbSet<Company> Companies { get; }
    DbSet<AccountGroup> AccountGroups { get; }
    DbSet<Ledger> Ledgers { get; }
    DbSet<LedgerStockValueEntry> LedgerStockValueEntries { get; }
    DbSet<CostCategory> CostCategories { get; }
    DbSet<CostCentre> CostCentres { get; }
    DbSet<Salesman> Salesmen { get; }
    DbSet<Contact> Contacts { get; }
    DbSet<PaymentWebhookEvent> PaymentWebhookEvents { get; }
    DbSet<VoucherType> VoucherTypes { get; }
    DbSet<Voucher> Vouchers { get; }
    DbSet<VoucherLine> VoucherLines { get; }
    DbSet<VoucherItemLine> VoucherItemLines { get; }
    DbSet<VoucherQuotation> VoucherQuotations { get; }
    DbSet<QuotationTermTemplate> QuotationTermTemplates { get; }
    DbSet<QuotationSettings> QuotationSettings { get; }
    DbSet<Vehicle> Vehicles { get; }
    DbSet<Driver> Drivers { get; }
    DbSet<SalesRoute> SalesRoutes { get; }
    DbSet<DispatchLocation> DispatchLocations { get; }
    DbSet<RouteCollection> RouteCollections { get; }
    DbSet<SupplierScheme> SupplierSchemes { get; }
    DbSet<ServiceJob> ServiceJobs { get; }
    DbSet<LoadSheet> LoadSheets { get; }
    DbSet<LoadSheetVoucher> LoadSheetVouchers { get; }
    DbSet<OrderCheckout> OrderCheckouts { get; }
    DbSet<OrderPayment> OrderPayments { get; }
    DbSet<BankStatementLine> BankStatementLines { get; }
    DbSet<BillAllocation> BillAllocations { get; }
    /// <summary>
    /// The property is called Units, not a name built from UnitOfMeasure, so queries for
    /// unit-of-measure rows must go through this name.
    /// </summary>
    DbSet<UnitOfMeasure> Units { get; }
    DbSet<GstTaxRate> GstTaxRates { get; }
    DbSet<StockItem> StockItems { get; }
    DbSet<StockItemGroup> StockItemGroups { get; }
    DbSet<StockCategory> StockCategories { get; }
    DbSet<BillOfMaterial> BillOfMaterials { get; }
    DbSet<BillOfMaterialComponent> BillOfMaterialComponents { get; }
    DbSet<PriceList> PriceLists { get; }
    DbSet<PriceListItem> PriceListItems { get; }
    DbSet<CustomerPriceListAssignment> CustomerPriceListAssignments { get; }
    DbSet<PartyFavoriteItem> PartyFavoriteItems { get; }
    DbSet<PartyOrderSetting> PartyOrderSettings { get; }
    DbSet<EInvoiceRecord> EInvoiceRecords { get; }
    DbSet<EWayBillRecord> EWayBillRecords { get; }
    DbSet<InvoicePrintTemplate> InvoicePrintTemplates { get; }
    DbSet<BarcodeLabelProfile> BarcodeLabelProfiles { get; }
    DbSet<PrintLayout> PrintLayouts { get; }
    DbSet<CustomReport> CustomReports { get; }
    DbSet<BarcodePrinterProfile> BarcodePrinterProfiles { get; }
    DbSet<ApplicationUser> Users { get; }
    DbSet<ApplicationRole> Roles { get; }
    DbSet<UserRole> UserRoles { get; }
    DbSet<RoleSecurityRule> RoleSecurityRules { get; }
    DbSet<RefreshToken> RefreshTokens { get; }
    DbSet<AuditLog> AuditLogs { get; }
    DbSet<LoginHistory> LoginHistories { get; }
    DbSet<MobileDevice> MobileDevices { get; }
    DbSet<MonthlyTarget> MonthlyTargets { get; }
    DbSet<MonthlyTargetItem> MonthlyTargetItems { get; }
    DbSet<AddOnItemPreference> AddOnItemPreferences { get; }
    DbSet<AddOnDailyProduction> AddOnDailyProductions { get; }
    DbSet<AddOnDailyStock> AddOnDailyStocks { get; }
    DbSet<TallySyncConfiguration> TallySyncConfigurations { get; }
    DbSet<TallyExportProfile> TallyExportProfiles { get; }
    DbSet<TallySyncLog> TallySyncLogs { get; }
    DbSet<TallySyncIssue> TallySyncIssues { get; }
    DbSet<BarcodeGenerationSetting> BarcodeGenerationSettings { get; }
    DbSet<BarcodeSequence> BarcodeSequences { get; }
    DbSet<IssuedBarcode> IssuedBarcodes { get; }
    DbSet<GroupCompanyMember> GroupCompanyMembers { get; }
    DbSet<MarketSyncConfiguration> MarketSyncConfigurations { get; }
    DbSet<MarketSyncLog> MarketSyncLogs { get; }
    DbSet<RewardPointsSetting> RewardPointsSettings { get; }
    DbSet<RewardPointsPriceListRate> RewardPointsPriceListRates { get; }
    DbSet<RewardPointsGpTierBand> RewardPointsGpTierBands { get; }
    DbSet<RewardPointsInvoiceGpTierBand> RewardPointsInvoiceGpTierBands { get; }
    DbSet<RewardPointsRedemptionSlab> RewardPointsRedemptionSlabs { get; }
    DbSet<ReportConfiguration> ReportConfigurations { get; }
    DbSet<GpPlHeadConfiguration> GpPlHeadConfigurations { get; }
    DbSet<CashDenomination> CashDenominations { get; }
    DbSet<CashierShift> CashierShifts { get; }
    DbSet<CashDayClose> CashDayCloses { get; }
    DbSet<RewardPointTransaction> RewardPointTransactions { get; }
    DbSet<Offer> Offers { get; }
    DbSet<PaymentGatewayOrder> PaymentGatewayOrders { get; }
    DbSet<Notification> Notifications { get; }
    DbSet<StaffNotification> StaffNotifications { get; }
    DbSet<MessageTemplate> MessageTemplates { get; }
    DbSet<BalanceConfirmation> BalanceConfirmations { get; }
    DbSet<CreditNoteReference> CreditNoteReferences { get; }
    DbSet<ScheduledBackupConfiguration> ScheduledBackupConfigurations { get; }
    DbSet<ScheduledBackupLog> ScheduledBackupLogs { get; }
    DbSet<SystemUpdateJob> SystemUpdateJobs { get; }
    DbSet<PaymentApprovalSetting> PaymentApprovalSettings { get; }
    DbSet<PaymentProposal> PaymentProposals { get; }
    DbSet<Branch> Branches { get; }
    DbSet<BranchSite> BranchSites { get; }
    DbSet<BranchSyncCredential> BranchSyncCredentials { get; }
    DbSet<BranchEnrollmentChallenge> BranchEnrollmentChallenges { get; }
    DbSet<SyncOutboxEvent> SyncOutboxEvents { get; }
    DbSet<SyncIngestionEnvelope> SyncIngestionEnvelopes { get; }
    DbSet<MasterDistributionPackage> MasterDistributionPackages { get; }
    DbSet<HqBranchVoucher> HqBranchVouchers { get; }
    DbSet<BranchDeviceStatus> BranchDeviceStatuses { get; }
    /// <summary>
    /// This name is singular, unlike most sets here, and is identical to its entity type name
    /// UserBranchAccess.
    /// </summary>
    DbSet<UserBranchAccess> UserBranchAccess { get; }
    DbSet<BranchLogin> BranchLogins { get; }
    DbSet<HqManagedUser> HqManagedUsers { get; }
    DbSet<NetworkStockSnapshot> NetworkStockSnapshots { get; }
    DbSet<MasterBranchDelivery> MasterBranchDeliveries { get; }
    DbSet<InterBranchTransfer> InterBranchTransfers { get; }
    DbSet<BranchSyncIdentity> BranchSyncIdentities { get; }
    DbSet<SyncInboxVoucher> SyncInboxVouchers { get; }
    DbSet<BranchRecoveryAuthorization> BranchRecoveryAuthorizations { get; }
    DbSet<BranchDataSafeBackup> BranchDataSafeBackups { get; }
    DbSet<BranchDataSafeKey> BranchDataSafeKeys { get; }
    DbSet<BranchRestoreCheck> BranchRestoreChecks { get; }

    /// <summary>
    /// Holds the tracked state of every entity loaded or staged through this context. Pending
    /// entries can be inspected or detached here, for example to drop changes staged by a failed
    /// step so a later SaveChangesAsync does not write them.
    /// </summary>
    Microsoft.EntityFrameworkCore.ChangeTracking.ChangeTracker ChangeTracker { get; }
    /// <summary>
    /// Gives access to transactions, such as BeginTransactionAsync, and to raw SQL. Changes saved
    /// inside an open transaction become durable only when it commits.
    /// </summary>
    Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade Database { get; }

    /// <summary>
    /// Writes every pending insert, update and delete recorded by the ChangeTracker and returns the
    /// number of state entries written. For example, two added rows and one modified row return 3.
    /// Without an explicit transaction from Database, EF Core wraps each call in its own
    /// transaction.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}

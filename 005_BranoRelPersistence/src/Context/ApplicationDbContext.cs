/*
 * Defines the EF Core context for the whole domain: it exposes one set per entity, adds a
 * soft-delete filter to every auditable entity and registers the save interceptors. Its
 * SaveChangesAsync runs change detection once, fills missing codes on newly added stock groups and
 * categories, and records which companies the pending changes touch. It then runs the base save,
 * where the registered interceptors act. Only when rows were written does it raise per-company or
 * global signals through DataChangeSignal. Finally, if a mediator was supplied, it publishes and
 * clears the domain events held by tracked entities.
 */
using System.Linq.Expressions;
using System.Reflection;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Domain.Entities.Groups;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Payments;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Domain.Entities.PartyPortal;
using BranoRel.Domain.Entities.Pos;
using BranoRel.Domain.Entities.Printing;
using BranoRel.Domain.Entities.Reports;
using BranoRel.Domain.Entities.Service;
using BranoRel.Domain.Entities.SystemAdmin;
using BranoRel.Persistence.Interceptors;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Persistence.Context;

/// <summary>
/// Only the audit interceptor is required. The mediator and the other two interceptors default to
/// null, and each missing one is skipped: it is not registered, or no domain events are published.
/// </summary>
public class ApplicationDbContext(
    DbContextOptions<ApplicationDbContext> options,
    AuditSaveChangesInterceptor auditInterceptor,
    IMediator? mediator = null,
    SyncOutboxInterceptor? syncOutboxInterceptor = null,
    TrialVoucherDateInterceptor? trialInterceptor = null)
    : DbContext(options), IApplicationDbContext
{
    /// <summary>
    /// The constructor parameters are captured into fields because OnConfiguring and
    /// DispatchDomainEventsAsync read them after construction.
    /// </summary>
    private readonly IMediator? _mediator = mediator;
    private readonly AuditSaveChangesInterceptor _auditInterceptor = auditInterceptor;
    private readonly SyncOutboxInterceptor? _syncOutboxInterceptor = syncOutboxInterceptor;
    private readonly TrialVoucherDateInterceptor? _trialInterceptor = trialInterceptor;

    /// <summary>
    /// Each set is an expression-bodied property calling Set&lt;T&gt;(), so every access returns
    /// the context's set for that entity type rather than a stored field.
    /// </summary>
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<AccountGroup> AccountGroups => Set<AccountGroup>();
    public DbSet<Ledger> Ledgers => Set<Ledger>();
    public DbSet<LedgerStockValueEntry> LedgerStockValueEntries => Set<LedgerStockValueEntry>();
    public DbSet<CostCategory> CostCategories => Set<CostCategory>();
    public DbSet<CostCentre> CostCentres => Set<CostCentre>();
    public DbSet<Salesman> Salesmen => Set<Salesman>();
    public DbSet<Contact> Contacts => Set<Contact>();
    public DbSet<PaymentWebhookEvent> PaymentWebhookEvents => Set<PaymentWebhookEvent>();
    public DbSet<VoucherType> VoucherTypes => Set<VoucherType>();
    public DbSet<Voucher> Vouchers => Set<Voucher>();
    public DbSet<VoucherLine> VoucherLines => Set<VoucherLine>();
    public DbSet<VoucherItemLine> VoucherItemLines => Set<VoucherItemLine>();
    public DbSet<VoucherQuotation> VoucherQuotations => Set<VoucherQuotation>();
    public DbSet<QuotationTermTemplate> QuotationTermTemplates => Set<QuotationTermTemplate>();
    public DbSet<QuotationSettings> QuotationSettings => Set<QuotationSettings>();
    public DbSet<Vehicle> Vehicles => Set<Vehicle>();
    public DbSet<Driver> Drivers => Set<Driver>();
    public DbSet<SalesRoute> SalesRoutes => Set<SalesRoute>();
    public DbSet<DispatchLocation> DispatchLocations => Set<DispatchLocation>();
    public DbSet<RouteCollection> RouteCollections => Set<RouteCollection>();
    public DbSet<SupplierScheme> SupplierSchemes => Set<SupplierScheme>();
    public DbSet<ServiceJob> ServiceJobs => Set<ServiceJob>();
    public DbSet<LoadSheet> LoadSheets => Set<LoadSheet>();
    public DbSet<LoadSheetVoucher> LoadSheetVouchers => Set<LoadSheetVoucher>();
    public DbSet<OrderCheckout> OrderCheckouts => Set<OrderCheckout>();
    public DbSet<OrderPayment> OrderPayments => Set<OrderPayment>();
    public DbSet<BankStatementLine> BankStatementLines => Set<BankStatementLine>();
    public DbSet<BillAllocation> BillAllocations => Set<BillAllocation>();
    /// <summary>
    /// The property name Units differs from its entity type UnitOfMeasure, so queries go through
    /// Units.
    /// </summary>
    public DbSet<UnitOfMeasure> Units => Set<UnitOfMeasure>();
    public DbSet<GstTaxRate> GstTaxRates => Set<GstTaxRate>();
    public DbSet<StockItem> StockItems => Set<StockItem>();
    public DbSet<StockItemGroup> StockItemGroups => Set<StockItemGroup>();
    public DbSet<StockCategory> StockCategories => Set<StockCategory>();
    public DbSet<BillOfMaterial> BillOfMaterials => Set<BillOfMaterial>();
    public DbSet<BillOfMaterialComponent> BillOfMaterialComponents => Set<BillOfMaterialComponent>();
    public DbSet<PriceList> PriceLists => Set<PriceList>();
    public DbSet<PriceListItem> PriceListItems => Set<PriceListItem>();
    public DbSet<CustomerPriceListAssignment> CustomerPriceListAssignments => Set<CustomerPriceListAssignment>();
    public DbSet<PartyFavoriteItem> PartyFavoriteItems => Set<PartyFavoriteItem>();
    public DbSet<PartyOrderSetting> PartyOrderSettings => Set<PartyOrderSetting>();
    public DbSet<EInvoiceRecord> EInvoiceRecords => Set<EInvoiceRecord>();
    public DbSet<EWayBillRecord> EWayBillRecords => Set<EWayBillRecord>();
    public DbSet<InvoicePrintTemplate> InvoicePrintTemplates => Set<InvoicePrintTemplate>();
    public DbSet<BarcodeLabelProfile> BarcodeLabelProfiles => Set<BarcodeLabelProfile>();
    public DbSet<PrintLayout> PrintLayouts => Set<PrintLayout>();
    public DbSet<CustomReport> CustomReports => Set<CustomReport>();
    public DbSet<BarcodePrinterProfile> BarcodePrinterProfiles => Set<BarcodePrinterProfile>();
    public DbSet<ApplicationUser> Users => Set<ApplicationUser>();
    public DbSet<ApplicationRole> Roles => Set<ApplicationRole>();
    public DbSet<RoleSecurityRule> RoleSecurityRules => Set<RoleSecurityRule>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();
    public DbSet<RefreshToken> RefreshTokens => Set<RefreshToken>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<LoginHistory> LoginHistories => Set<LoginHistory>();
    public DbSet<MobileDevice> MobileDevices => Set<MobileDevice>();
    public DbSet<MonthlyTarget> MonthlyTargets => Set<MonthlyTarget>();
    public DbSet<MonthlyTargetItem> MonthlyTargetItems => Set<MonthlyTargetItem>();
    public DbSet<AddOnItemPreference> AddOnItemPreferences => Set<AddOnItemPreference>();
    public DbSet<AddOnDailyProduction> AddOnDailyProductions => Set<AddOnDailyProduction>();
    public DbSet<AddOnDailyStock> AddOnDailyStocks => Set<AddOnDailyStock>();
    public DbSet<TallySyncConfiguration> TallySyncConfigurations => Set<TallySyncConfiguration>();
    public DbSet<TallyExportProfile> TallyExportProfiles => Set<TallyExportProfile>();
    public DbSet<TallySyncLog> TallySyncLogs => Set<TallySyncLog>();
    public DbSet<TallySyncIssue> TallySyncIssues => Set<TallySyncIssue>();
    public DbSet<BarcodeGenerationSetting> BarcodeGenerationSettings => Set<BarcodeGenerationSetting>();
    public DbSet<BarcodeSequence> BarcodeSequences => Set<BarcodeSequence>();
    public DbSet<IssuedBarcode> IssuedBarcodes => Set<IssuedBarcode>();
    public DbSet<GroupCompanyMember>   GroupCompanyMembers   => Set<GroupCompanyMember>();
    public DbSet<MarketSyncConfiguration> MarketSyncConfigurations => Set<MarketSyncConfiguration>();
    public DbSet<MarketSyncLog>        MarketSyncLogs        => Set<MarketSyncLog>();
    public DbSet<RewardPointsSetting>        RewardPointsSettings        => Set<RewardPointsSetting>();
    public DbSet<RewardPointsPriceListRate>        RewardPointsPriceListRates        => Set<RewardPointsPriceListRate>();
    public DbSet<RewardPointsGpTierBand>           RewardPointsGpTierBands           => Set<RewardPointsGpTierBand>();
    public DbSet<RewardPointsInvoiceGpTierBand>    RewardPointsInvoiceGpTierBands    => Set<RewardPointsInvoiceGpTierBand>();
    public DbSet<RewardPointsRedemptionSlab>       RewardPointsRedemptionSlabs       => Set<RewardPointsRedemptionSlab>();
    public DbSet<ReportConfiguration>        ReportConfigurations        => Set<ReportConfiguration>();
    public DbSet<GpPlHeadConfiguration>      GpPlHeadConfigurations      => Set<GpPlHeadConfiguration>();
    public DbSet<CashDenomination>           CashDenominations           => Set<CashDenomination>();
    public DbSet<CashierShift>               CashierShifts               => Set<CashierShift>();
    public DbSet<CashDayClose>               CashDayCloses               => Set<CashDayClose>();
    public DbSet<RewardPointTransaction>             RewardPointTransactions             => Set<RewardPointTransaction>();
    public DbSet<Offer>                    Offers                    => Set<Offer>();
    public DbSet<PaymentGatewayOrder>                PaymentGatewayOrders                => Set<PaymentGatewayOrder>();
    public DbSet<Notification>                       Notifications                       => Set<Notification>();
    public DbSet<StaffNotification>                  StaffNotifications                  => Set<StaffNotification>();
    public DbSet<MessageTemplate>                    MessageTemplates                    => Set<MessageTemplate>();
    public DbSet<BalanceConfirmation>                BalanceConfirmations                => Set<BalanceConfirmation>();
    public DbSet<CreditNoteReference>                CreditNoteReferences                => Set<CreditNoteReference>();
    public DbSet<ScheduledBackupConfiguration>       ScheduledBackupConfigurations       => Set<ScheduledBackupConfiguration>();
    public DbSet<ScheduledBackupLog>                 ScheduledBackupLogs                 => Set<ScheduledBackupLog>();
    public DbSet<SystemUpdateJob>                    SystemUpdateJobs                    => Set<SystemUpdateJob>();
    public DbSet<PaymentApprovalSetting>             PaymentApprovalSettings             => Set<PaymentApprovalSetting>();
    public DbSet<PaymentProposal>                    PaymentProposals                    => Set<PaymentProposal>();

    // Branching & Multi-Branch Offline Synchronisation
    public DbSet<Branch>                             Branches                            => Set<Branch>();
    public DbSet<BranchSite>                         BranchSites                         => Set<BranchSite>();
    public DbSet<BranchSyncCredential>               BranchSyncCredentials               => Set<BranchSyncCredential>();
    public DbSet<BranchEnrollmentChallenge>          BranchEnrollmentChallenges          => Set<BranchEnrollmentChallenge>();
    public DbSet<SyncOutboxEvent>                    SyncOutboxEvents                    => Set<SyncOutboxEvent>();
    public DbSet<SyncIngestionEnvelope>              SyncIngestionEnvelopes              => Set<SyncIngestionEnvelope>();
    public DbSet<MasterDistributionPackage>          MasterDistributionPackages          => Set<MasterDistributionPackage>();
    public DbSet<HqBranchVoucher>                    HqBranchVouchers                    => Set<HqBranchVoucher>();
    public DbSet<BranchDeviceStatus>                 BranchDeviceStatuses                => Set<BranchDeviceStatus>();
    /// <summary>
    /// This property has the same singular name as its entity type, unlike the plural names around
    /// it.
    /// </summary>
    public DbSet<UserBranchAccess>                   UserBranchAccess                    => Set<UserBranchAccess>();
    public DbSet<BranchLogin>                        BranchLogins                        => Set<BranchLogin>();
    public DbSet<HqManagedUser>                      HqManagedUsers                      => Set<HqManagedUser>();
    public DbSet<NetworkStockSnapshot>               NetworkStockSnapshots               => Set<NetworkStockSnapshot>();
    public DbSet<MasterBranchDelivery>               MasterBranchDeliveries              => Set<MasterBranchDelivery>();
    public DbSet<InterBranchTransfer>                InterBranchTransfers                => Set<InterBranchTransfer>();
    public DbSet<BranchSyncIdentity>                 BranchSyncIdentities                => Set<BranchSyncIdentity>();
    public DbSet<SyncInboxVoucher>                   SyncInboxVouchers                   => Set<SyncInboxVoucher>();
    public DbSet<BranchRecoveryAuthorization>        BranchRecoveryAuthorizations        => Set<BranchRecoveryAuthorization>();
    public DbSet<BranchDataSafeBackup>               BranchDataSafeBackups               => Set<BranchDataSafeBackup>();
    public DbSet<BranchDataSafeKey>                  BranchDataSafeKeys                  => Set<BranchDataSafeKey>();
    public DbSet<BranchRestoreCheck>                 BranchRestoreChecks                 => Set<BranchRestoreCheck>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Entity configurations from this assembly are applied first, so the loop below sees every
        // entity type they register, including types reached only through configuration.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(ApplicationDbContext).Assembly);

        // Global query filter for soft-delete (BaseAuditableEntity subclasses).
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Any entity type whose CLR class is BaseAuditableEntity or derives from it gets the
            // filter; other types are left unfiltered.
            if (typeof(BaseAuditableEntity).IsAssignableFrom(entityType.ClrType))
            {
                // The generic HasQueryFilter<T> cannot be called with a type known only at
                // runtime, so the lambda is built as an expression tree. For Ledger this yields
                // (Ledger e) => !e.IsDeleted.
                var parameter = Expression.Parameter(entityType.ClrType, "e");
                var property  = Expression.Property(parameter, nameof(BaseAuditableEntity.IsDeleted));
                var notDeleted = Expression.Not(property);
                var lambda    = Expression.Lambda(notDeleted, parameter);
                // The non-generic Entity(Type) builder accepts the untyped LambdaExpression. From
                // then on, queries on that set omit rows with IsDeleted set unless the query
                // ignores the filters.
                modelBuilder.Entity(entityType.ClrType).HasQueryFilter(lambda);
            }
        }

        // On the PostgreSQL stand-in only, the SQL-Server-only column types, defaults and index
        // filters of the configurations are rewritten.
        if (Database.IsNpgsql())
            PostgreSqlModelAdjustments.Apply(modelBuilder);

        base.OnModelCreating(modelBuilder);
    }

    /// <summary>
    /// Interceptors are added in the order trial, audit, then sync outbox. EF calls interceptors of
    /// the same kind in the order they were added, so this is the order in which each sees a save.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (_trialInterceptor is not null)
            optionsBuilder.AddInterceptors(_trialInterceptor);

        // Audit fields are stamped before write.
        optionsBuilder.AddInterceptors(_auditInterceptor);

        if (_syncOutboxInterceptor is not null)
            optionsBuilder.AddInterceptors(_syncOutboxInterceptor);
    }

    /// <summary>
    /// After a successful save, publish every domain event raised by the tracked
    /// entities (<see cref="BaseEntity.DomainEvents"/>), then clear them.
    ///
    /// Publishing happens AFTER <c>SaveChangesAsync</c> returns, so handlers run
    /// outside the EF save operation. They may therefore freely save further
    /// changes without re-entrancy. Failures in one handler propagate to the
    /// caller — wrap in try/catch if event handling must not break the saved
    /// business operation.
    /// </summary>
    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Run change detection once here, then suppress the automatic re-scans
        // while the master codes are assigned and the changed companies are read.
        ChangeTracker.DetectChanges();
        // The caller's setting is captured so it can be restored in the finally, even if the code
        // lookup throws.
        var autoDetect = ChangeTracker.AutoDetectChangesEnabled;
        // Added entities are inserted with their current property values, so codes set by SetCode
        // while detection is off still reach the database in the base save.
        ChangeTracker.AutoDetectChangesEnabled = false;
        // Both are declared outside the try so they remain in scope after the finally block.
        HashSet<Guid> changed;
        bool unscoped;
        try
        {
            await AssignMissingMasterCodesAsync(cancellationToken);
            // Read before the base save completes, while the tracked entries are
            // still present. The signal itself is raised only after a successful
            // save below.
            changed = ChangedCompanies(out unscoped);
        }
        finally
        {
            ChangeTracker.AutoDetectChangesEnabled = autoDetect;
        }

        // The registered interceptors run inside this call. If it throws, no change signal is
        // raised and no domain event is published.
        var saved = await base.SaveChangesAsync(cancellationToken);

        // A save that writes nothing raises no signal, so readers of DataChangeSignal are not
        // prompted to re-fetch.
        if (saved > 0)
        {
            foreach (var companyId in changed)
                BranoRel.Application.Common.DataChangeSignal.Changed(companyId);
            // Changes to entities without a company raise the global signal.
            if (unscoped)
                BranoRel.Application.Common.DataChangeSignal.ChangedAll();
        }

        // Events are dispatched whether or not any row was written, and only after the signals.
        await DispatchDomainEventsAsync(cancellationToken);

        // The value returned is the count reported by the base save, not the number of companies
        // or events.
        return saved;
    }

    /// <summary>
    /// The companies whose tracked entities this save creates, edits or deletes.
    /// Company-scoped entities carry <c>CompanyId</c>; a <c>Company</c> entity's
    /// own key is its company. Tenants that are never written are excluded, so a
    /// save confined to one tenant does not make unrelated tenants re-fetch.
    /// </summary>
    private HashSet<Guid> ChangedCompanies(out bool unscoped)
    {
        // A set, so a company touched by many entries is signalled once.
        var changed = new HashSet<Guid>();
        // True when an accounting or inventory entity without a company is
        // created, edited or deleted.
        unscoped = false;
        foreach (var entry in ChangeTracker.Entries())
        {
            // Unchanged and detached entries are skipped; only pending writes count.
            if (entry.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted))
                continue;
            // ICompanyScoped entities are checked first, and their CompanyId is added as is, with
            // no test for an empty Guid.
            if (entry.Entity is BranoRel.Domain.Common.ICompanyScoped scoped)
            {
                changed.Add(scoped.CompanyId);
                continue;
            }
            var type = entry.Entity.GetType();
            // Only the simple class name is compared, so any class named Company matches. If its
            // Id is not a Guid, the entry falls through to the checks below.
            if (type.Name == "Company" && entry.Metadata.FindProperty("Id") is not null)
            {
                // For a Company entry, its own key identifies the tenant being written.
                var key = entry.Property("Id").CurrentValue;
                if (key is Guid companyId) { changed.Add(companyId); continue; }
            }
            // The metadata lookup also finds a CompanyId property that is not declared as
            // ICompanyScoped.
            if (entry.Metadata.FindProperty("CompanyId") is not null)
            {
                var key = entry.Property("CompanyId").CurrentValue;
                // A boxed nullable Guid with a value matches the Guid pattern, while null does
                // not. An empty Guid is rejected, so that entry falls through to the namespace
                // test.
                if (key is Guid companyId && companyId != Guid.Empty) { changed.Add(companyId); continue; }
            }
            // A type with no namespace becomes an empty string and so never matches. The ordinal
            // EndsWith is case-sensitive, so only namespaces ending exactly in .Accounting or
            // .Inventory set the flag.
            var ns = type.Namespace ?? string.Empty;
            if (ns.EndsWith(".Accounting", StringComparison.Ordinal)
             || ns.EndsWith(".Inventory", StringComparison.Ordinal))
                unscoped = true;
        }
        return changed;
    }

    /// <summary>
    /// Assigns codes to newly added stock groups and categories that have none,
    /// continuing after the highest number already saved or tracked for the company.
    /// </summary>
    private async Task AssignMissingMasterCodesAsync(CancellationToken ct)
    {
        // Skip the lookups unless the save adds a stock group or category.
        var mayChange = ChangeTracker.Entries().Any(e => e.State == EntityState.Added &&
            e.Entity is StockItemGroup or StockCategory);
        // Without an added group or category, neither the database queries nor the tracker scans
        // below are needed.
        if (!mayChange) return;

        // Deleted entries are excluded, so a code being removed does not raise the starting
        // number. Added entries are included, so a code given explicitly in this save is not
        // handed out again.
        var trackedGroups = ChangeTracker.Entries<StockItemGroup>()
            .Where(e => e.State is EntityState.Unchanged or EntityState.Modified or EntityState.Added)
            .Select(e => e.Entity)
            .ToList();
        // Only added groups can receive a code; existing groups keep theirs.
        var groups = ChangeTracker.Entries<StockItemGroup>()
            .Where(e => e.State == EntityState.Added)
            .Select(e => e.Entity)
            .ToList();
        // Groups without a code are handled per company, because each company has its own
        // sequence.
        foreach (var company in groups.Where(g => g.Code is null).GroupBy(g => g.CompanyId))
        {
            // The start is the higher of the saved maximum and the tracked maximum. A code that
            // NumberOf cannot read counts as 0, and DefaultIfEmpty keeps Max from throwing on an
            // empty list. For example, if the saved highest is 7 and a tracked group carries 9,
            // the next codes are 10, 11 and so on.
            var next = Math.Max(
                await Application.Features.Inventory.Common.MasterCodes.HighestItemGroupNumberAsync(
                    this, company.Key, ct),
                trackedGroups.Where(g => g.CompanyId == company.Key)
                    .Select(g => Application.Features.Inventory.Common.MasterCodes.NumberOf(g.Code) ?? 0)
                    .DefaultIfEmpty(0)
                    .Max());
            // Codes follow case-insensitive name order: "Apparel" gets 10 and "beverages" gets 11,
            // whatever order they were added in.
            foreach (var group in company.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Numbering stops at 999. With next at 998, one group receives 999 and the rest of
                // that company's new groups keep a null code.
                if (next >= 999) break;
                // The pre-increment makes the first code one above the highest number found.
                group.SetCode(Application.Features.Inventory.Common.MasterCodes.Format(++next));
            }
        }

        // Categories use a separate sequence, built with the same tracked-entry rules as groups.
        var trackedCategories = ChangeTracker.Entries<StockCategory>()
            .Where(e => e.State is EntityState.Unchanged or EntityState.Modified or EntityState.Added)
            .Select(e => e.Entity)
            .ToList();
        var categories = ChangeTracker.Entries<StockCategory>()
            .Where(e => e.State == EntityState.Added)
            .Select(e => e.Entity)
            .ToList();
        // As for groups, only added categories with a null code are numbered, per company.
        foreach (var company in categories.Where(c => c.Code is null).GroupBy(c => c.CompanyId))
        {
            // The start is the higher of the saved maximum and the tracked maximum; unreadable
            // codes count as 0.
            var next = Math.Max(
                await Application.Features.Inventory.Common.MasterCodes.HighestCategoryNumberAsync(
                    this, company.Key, ct),
                trackedCategories.Where(c => c.CompanyId == company.Key)
                    .Select(c => Application.Features.Inventory.Common.MasterCodes.NumberOf(c.Code) ?? 0)
                    .DefaultIfEmpty(0)
                    .Max());
            // Case-insensitive name order decides which category receives the lower number.
            foreach (var category in company.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The same 999 ceiling applies; categories beyond it stay without a code.
                if (next >= 999) break;
                category.SetCode(Application.Features.Inventory.Common.MasterCodes.Format(++next));
            }
        }
    }

    private async Task DispatchDomainEventsAsync(CancellationToken cancellationToken)
    {
        // With no mediator, events are neither published nor cleared, so they stay on the
        // entities.
        if (_mediator is null) return;

        // Entries<BaseEntity> covers every tracked state, including deleted entities. The list is
        // built up front so that handlers changing the tracker do not disturb the enumeration.
        var withEvents = ChangeTracker
            .Entries<BaseEntity>()
            .Select(e => e.Entity)
            .Where(e => e.DomainEvents.Count > 0)
            .ToList();

        foreach (var entity in withEvents)
        {
            // Snapshot then clear so a re-save inside a handler can't double-fire.
            var events = entity.DomainEvents.ToList();
            // Clearing happens before publishing, so if a handler throws, the events of this
            // entity not yet sent are gone and a later save will not publish them.
            entity.ClearDomainEvents();

            foreach (var evt in events)
            {
                // The wrapper is closed over the event's runtime type, so handlers for
                // DomainEventNotification of that concrete event receive it. The event is passed
                // as the single constructor argument.
                var notification = (INotification)Activator.CreateInstance(
                    typeof(BranoRel.Application.Common.Models.DomainEventNotification<>)
                        .MakeGenericType(evt.GetType()),
                    evt)!;
                // Events are published one at a time in collection order. An exception stops
                // dispatch for this and all later entities, and it reaches the caller after the
                // data is already saved.
                await _mediator.Publish(notification, cancellationToken);
            }
        }
    }
}

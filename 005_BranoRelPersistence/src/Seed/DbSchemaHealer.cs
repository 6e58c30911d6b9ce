/*
 * Brings an existing SQL Server database up to the tables, columns and indexes the persistence
 * layer expects, by running guarded DDL at startup outside the migration pipeline. HealSchemaAsync
 * first calls EnsureAlternateUnitFactorMeaningAsync, which does a one-time data inversion recorded
 * as a row in SchemaHealFlags. It then skips the rest if the process-wide _healed flag is set, or
 * if IsEmptyDatabaseAsync finds neither a Companies table nor a migrations-history table.
 * Otherwise it runs every batch in order inside one execution-strategy call, ending with the SQL
 * held in the public constants at the bottom. Each batch checks catalog state before it changes
 * anything, so a rerun skips finished work, and failures are written to the console rather than
 * thrown.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using System.Data;

namespace BranoRel.Persistence.Seed
{
    /// <summary>
    /// Static, with one piece of process-wide state, _healed, so every caller in the process shares
    /// the same heal-once decision. The flag is not persisted, so a new process starts with it
    /// false and heals again.
    /// </summary>
    public static class DbSchemaHealer
    {
        // Set after a successful heal, so it runs once per app start unless a rerun is forced.
        private static bool _healed;

        // Each DDL block is wrapped in ExecuteAsync (execution strategy) so the whole sequence retries cleanly on
        // transient SQL faults. Every ALTER/CREATE guards on the column or object already existing, so a retry
        // after a partial failure is harmless.
        public static async Task HealSchemaAsync(ApplicationDbContext db, bool forceRerun = false)
        {
            // Always run - it is idempotent and guarded by its own durable flag row.
            await EnsureAlternateUnitFactorMeaningAsync(db);

            // Checked only after the alternate-unit step, so that step runs on every call while
            // the rest is skipped once _healed is true. Passing forceRerun = true repeats the
            // whole DDL sequence, which is harmless because each statement re-checks the catalog
            // first.
            if (_healed && !forceRerun) return;

            // A brand-new, empty database (no `Companies` table and no migrations history) has nothing to heal.
            if (await IsEmptyDatabaseAsync(db))
            {
                // Returns without setting _healed, so the emptiness probe runs again on the next
                // call. As soon as either Companies or __EFMigrationsHistory exists, healing goes
                // ahead.
                return;
            }

            // Everything from creating the strategy to the last statement sits in one try. The
            // first failing statement ends the sequence: later batches are skipped for this call,
            // _healed stays false, and a later call tries again.
            try
            {
                // The execution strategy comes from the context's configured provider. With a
                // retrying strategy, a transient fault replays the entire lambda from the first
                // batch, not just the statement that failed.
                var strategy = db.Database.CreateExecutionStrategy();
                // No explicit transaction wraps the lambda, so batches that finished before a
                // fault stay committed. A replay relies on their IF guards to skip them.
                await strategy.ExecuteAsync(async () =>
                {
                    // COL_LENGTH returns NULL when the column is absent, and every ADD in this
                    // file tests for that. Combined with OBJECT_ID, the test leaves databases
                    // without the table untouched. Adding a NOT NULL column needs the DEFAULT
                    // constraint so SQL Server can fill existing rows; here they get 1, which
                    // makes every existing unit active.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Units]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Units', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[Units] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_Units_IsActive] DEFAULT (1);
END
");
                    // Each column inside the outer OBJECT_ID block is checked on its own, so a
                    // table that already has IsActive but lacks TallyGuid gets only TallyGuid.
                    // ParentGroupId is added without a foreign key, so the database does not tie
                    // it to another group row.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[StockItemGroups]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.StockItemGroups', N'IsActive') IS NULL
        ALTER TABLE [dbo].[StockItemGroups] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_StockItemGroups_IsActive] DEFAULT (1);

    IF COL_LENGTH(N'dbo.StockItemGroups', N'TallyGuid') IS NULL
        ALTER TABLE [dbo].[StockItemGroups] ADD [TallyGuid] NVARCHAR(64) NULL;

    IF COL_LENGTH(N'dbo.StockItemGroups', N'ParentGroupId') IS NULL
        ALTER TABLE [dbo].[StockItemGroups] ADD [ParentGroupId] UNIQUEIDENTIFIER NULL;
END
");
                    // Uses the inverse guard: the table is created only when OBJECT_ID is NULL,
                    // and its index is created in the same BEGIN block, so a table that already
                    // exists gets no index check. The unique (CompanyId, Name) index lets two
                    // companies reuse a category name but stops one company from using it twice.
                    // It is not filtered on IsDeleted, so deleted rows still hold their names.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[StockCategories]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[StockCategories] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [Name] NVARCHAR(100) NOT NULL,
        [Code] NVARCHAR(50) NULL,
        [ParentCategoryId] UNIQUEIDENTIFIER NULL,
        [ProductType] NVARCHAR(100) NULL,
        [IsActive] BIT NOT NULL CONSTRAINT [DF_StockCategories_IsActive] DEFAULT (1),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_StockCategories_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_StockCategories_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_StockCategories] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_StockCategories_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_StockCategories_CompanyId_Name] ON [dbo].[StockCategories] ([CompanyId], [Name]);
END
");
                    // IsActive and IsFavorite are NOT NULL, so existing rows receive 1 and 0. Moq
                    // is nullable with DEFAULT (1). SQL Server leaves existing rows NULL when a
                    // nullable column is added without WITH VALUES, so only rows inserted
                    // afterwards without a Moq value get 1. The weight columns use three decimals,
                    // e.g. 1.250.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[StockItems]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.StockItems', N'IsActive') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_StockItems_IsActive] DEFAULT (1);

    IF COL_LENGTH(N'dbo.StockItems', N'Barcode') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [Barcode] NVARCHAR(50) NULL;

    IF COL_LENGTH(N'dbo.StockItems', N'IsFavorite') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [IsFavorite] BIT NOT NULL CONSTRAINT [DF_StockItems_IsFavorite] DEFAULT (0);

    IF COL_LENGTH(N'dbo.StockItems', N'UanCode') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [UanCode] NVARCHAR(50) NULL;

    IF COL_LENGTH(N'dbo.StockItems', N'ProductType') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [ProductType] NVARCHAR(100) NULL;

    IF COL_LENGTH(N'dbo.StockItems', N'Category') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [Category] NVARCHAR(100) NULL;

    IF COL_LENGTH(N'dbo.StockItems', N'StockCategoryId') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [StockCategoryId] UNIQUEIDENTIFIER NULL;

    IF COL_LENGTH(N'dbo.StockItems', N'Moq') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [Moq] DECIMAL(18,2) NULL CONSTRAINT [DF_StockItems_Moq] DEFAULT (1);

    IF COL_LENGTH(N'dbo.StockItems', N'Material') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [Material] NVARCHAR(100) NULL;

    IF COL_LENGTH(N'dbo.StockItems', N'NetWeight') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [NetWeight] DECIMAL(18,3) NULL;

    IF COL_LENGTH(N'dbo.StockItems', N'GrossWeight') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [GrossWeight] DECIMAL(18,3) NULL;

    IF COL_LENGTH(N'dbo.StockItems', N'LeadTime') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [LeadTime] NVARCHAR(50) NULL;

    IF COL_LENGTH(N'dbo.StockItems', N'Description') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [Description] NVARCHAR(MAX) NULL;
END
");
                    // Country and CrmStatus follow the nullable-with-default pattern: existing
                    // ledgers keep NULL, while new inserts that omit the column receive the
                    // default text. GstRatePercent as DECIMAL(5,2) holds values up to 999.99, e.g.
                    // 18.00.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Ledgers]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.Ledgers', N'IsActive') IS NULL
        ALTER TABLE [dbo].[Ledgers] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_Ledgers_IsActive] DEFAULT (1);

    IF COL_LENGTH(N'dbo.Ledgers', N'TallyGuid') IS NULL
        ALTER TABLE [dbo].[Ledgers] ADD [TallyGuid] NVARCHAR(64) NULL;

    IF COL_LENGTH(N'dbo.Ledgers', N'Alias') IS NULL
        ALTER TABLE [dbo].[Ledgers] ADD [Alias] NVARCHAR(255) NULL;

    IF COL_LENGTH(N'dbo.Ledgers', N'GstRatePercent') IS NULL
        ALTER TABLE [dbo].[Ledgers] ADD [GstRatePercent] DECIMAL(5,2) NULL;

    IF COL_LENGTH(N'dbo.Ledgers', N'ContactPerson') IS NULL
        ALTER TABLE [dbo].[Ledgers] ADD [ContactPerson] NVARCHAR(200) NULL;

    IF COL_LENGTH(N'dbo.Ledgers', N'Country') IS NULL
        ALTER TABLE [dbo].[Ledgers] ADD [Country] NVARCHAR(100) NULL CONSTRAINT [DF_Ledgers_Country] DEFAULT ('India');

    IF COL_LENGTH(N'dbo.Ledgers', N'Website') IS NULL
        ALTER TABLE [dbo].[Ledgers] ADD [Website] NVARCHAR(255) NULL;

    IF COL_LENGTH(N'dbo.Ledgers', N'Industry') IS NULL
        ALTER TABLE [dbo].[Ledgers] ADD [Industry] NVARCHAR(100) NULL;

    IF COL_LENGTH(N'dbo.Ledgers', N'CrmStatus') IS NULL
        ALTER TABLE [dbo].[Ledgers] ADD [CrmStatus] NVARCHAR(50) NULL CONSTRAINT [DF_Ledgers_CrmStatus] DEFAULT ('Active');

    IF COL_LENGTH(N'dbo.Ledgers', N'CustomerSubgroup') IS NULL
        ALTER TABLE [dbo].[Ledgers] ADD [CustomerSubgroup] NVARCHAR(100) NULL;

    IF COL_LENGTH(N'dbo.Ledgers', N'AssignedExecutive') IS NULL
        ALTER TABLE [dbo].[Ledgers] ADD [AssignedExecutive] NVARCHAR(200) NULL;

    IF COL_LENGTH(N'dbo.Ledgers', N'AssignedExecutiveId') IS NULL
        ALTER TABLE [dbo].[Ledgers] ADD [AssignedExecutiveId] UNIQUEIDENTIFIER NULL;
END
");
                    // The two default-ledger columns are plain UNIQUEIDENTIFIER values and this
                    // batch adds no foreign key for them, so it does nothing to keep them
                    // consistent with Ledgers. Existing voucher types read NULL for both.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[VoucherTypes]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.VoucherTypes', N'IsActive') IS NULL
        ALTER TABLE [dbo].[VoucherTypes] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_VoucherTypes_IsActive] DEFAULT (1);

    IF COL_LENGTH(N'dbo.VoucherTypes', N'DefaultSalesLedgerId') IS NULL
        ALTER TABLE [dbo].[VoucherTypes] ADD [DefaultSalesLedgerId] UNIQUEIDENTIFIER NULL;

    IF COL_LENGTH(N'dbo.VoucherTypes', N'DefaultPurchaseLedgerId') IS NULL
        ALTER TABLE [dbo].[VoucherTypes] ADD [DefaultPurchaseLedgerId] UNIQUEIDENTIFIER NULL;
END
");
                    // Both columns are NOT NULL with defaults, so after this runs every existing
                    // company reads IsActive = 1 and IsGroup = 0.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.Companies', N'IsActive') IS NULL
        ALTER TABLE [dbo].[Companies] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_Companies_IsActive] DEFAULT (1);

    IF COL_LENGTH(N'dbo.Companies', N'IsGroup') IS NULL
        ALTER TABLE [dbo].[Companies] ADD [IsGroup] BIT NOT NULL CONSTRAINT [DF_Companies_IsGroup] DEFAULT (0);
END
");
                    // Single-condition form: the ALTER runs only when the table exists and lacks
                    // the column. If either check fails, the batch does nothing.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Salesmen]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Salesmen', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[Salesmen] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_Salesmen_IsActive] DEFAULT (1);
END
");
                    // Four independent IF blocks share one round trip. Each table is checked on
                    // its own, so a missing Offers table does not hold back the Users change.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Users]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Users', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[Users] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_Users_IsActive] DEFAULT (1);
END

IF OBJECT_ID(N'[dbo].[PriceLists]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.PriceLists', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[PriceLists] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_PriceLists_IsActive] DEFAULT (1);
END

IF OBJECT_ID(N'[dbo].[CustomerPriceListAssignments]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.CustomerPriceListAssignments', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[CustomerPriceListAssignments] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_CustomerPriceListAssignments_IsActive] DEFAULT (1);
END

IF OBJECT_ID(N'[dbo].[Offers]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Offers', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[Offers] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_Offers_IsActive] DEFAULT (1);
END
");
                    // The Channel and VoucherCategory defaults of 'all' apply to inserts that omit
                    // those columns. The (CompanyId, Channel) index is non-unique, so a company
                    // can hold several templates per channel.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[MessageTemplates]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[MessageTemplates] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [Name] NVARCHAR(120) NOT NULL,
        [Channel] NVARCHAR(30) NOT NULL CONSTRAINT [DF_MessageTemplates_Channel] DEFAULT ('all'),
        [VoucherCategory] NVARCHAR(50) NOT NULL CONSTRAINT [DF_MessageTemplates_Category] DEFAULT ('all'),
        [TemplateText] NVARCHAR(MAX) NOT NULL,
        [IsDefault] BIT NOT NULL CONSTRAINT [DF_MessageTemplates_IsDefault] DEFAULT (0),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_MessageTemplates_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_MessageTemplates_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_MessageTemplates] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_MessageTemplates_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE NONCLUSTERED INDEX [IX_MessageTemplates_CompanyId_Channel] ON [dbo].[MessageTemplates] ([CompanyId], [Channel]);
END
");
                    // Both JSON columns are NOT NULL with default '[]', so existing configurations
                    // hold an empty JSON array rather than NULL, and code reading them finds valid
                    // JSON on every row.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[GpPlHeadConfigurations]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.GpPlHeadConfigurations', N'ItemGroupIdsJson') IS NULL
        ALTER TABLE [dbo].[GpPlHeadConfigurations] ADD [ItemGroupIdsJson] NVARCHAR(MAX) NOT NULL CONSTRAINT [DF_GpPlHeadConfigurations_ItemGroupIdsJson] DEFAULT ('[]');

    IF COL_LENGTH(N'dbo.GpPlHeadConfigurations', N'ExcludedItemGroupIdsJson') IS NULL
        ALTER TABLE [dbo].[GpPlHeadConfigurations] ADD [ExcludedItemGroupIdsJson] NVARCHAR(MAX) NOT NULL CONSTRAINT [DF_GpPlHeadConfigurations_ExcludedItemGroupIdsJson] DEFAULT ('[]');
END
");
                    // MinAmount is nullable without a default, so every existing report
                    // configuration reads as having no minimum.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[ReportConfigurations]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.ReportConfigurations', N'MinAmount') IS NULL
BEGIN
    ALTER TABLE [dbo].[ReportConfigurations] ADD [MinAmount] DECIMAL(18,2) NULL;
END
");
                    // StockCostingMethod is a nullable INT, so existing companies hold NULL. The
                    // meaning of each integer is set by whatever code maps this column.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Companies', N'StockCostingMethod') IS NULL
BEGIN
    ALTER TABLE [dbo].[Companies] ADD [StockCostingMethod] INT NULL;
END
");
                    // StandardCostsJson is capped at NVARCHAR(4000), unlike the NVARCHAR(MAX) JSON
                    // columns elsewhere. SQL Server rejects a write of a longer string with a
                    // truncation error.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[StockItems]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.StockItems', N'CostingMethod') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [CostingMethod] INT NULL;

    IF COL_LENGTH(N'dbo.StockItems', N'StandardCostsJson') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [StandardCostsJson] NVARCHAR(4000) NULL;
END
");
                    // Created only when Vouchers and Companies already exist, because the table
                    // declares foreign keys to both and CREATE TABLE would fail without them.
                    // GlobalMarginPercent as DECIMAL(9,4) holds up to 99999.9999, e.g. 12.5 stored
                    // as 12.5000.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[VoucherQuotations]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Vouchers]', N'U') IS NOT NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[VoucherQuotations] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [VoucherId] UNIQUEIDENTIFIER NOT NULL,
        [GlobalMarginPercent] DECIMAL(9,4) NOT NULL CONSTRAINT [DF_VoucherQuotations_GlobalMarginPercent] DEFAULT (0),
        [ValidUntil] DATE NULL,
        [DocumentTitle] NVARCHAR(30) NOT NULL CONSTRAINT [DF_VoucherQuotations_DocumentTitle] DEFAULT (N'Quotation'),
        [PrintMode] NVARCHAR(20) NOT NULL CONSTRAINT [DF_VoucherQuotations_PrintMode] DEFAULT (N'ItemWise'),
        [TermsAndConditions] NVARCHAR(4000) NULL,
        [BankDetails] NVARCHAR(2000) NULL,
        [HiddenColumnsJson] NVARCHAR(500) NULL,
        [LinesJson] NVARCHAR(MAX) NOT NULL CONSTRAINT [DF_VoucherQuotations_LinesJson] DEFAULT (N'[]'),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_VoucherQuotations_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_VoucherQuotations_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_VoucherQuotations] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_VoucherQuotations_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]),
        CONSTRAINT [FK_VoucherQuotations_Vouchers_VoucherId] FOREIGN KEY ([VoucherId]) REFERENCES [dbo].[Vouchers] ([Id])
    );
END
");
                    // Kept separate from the CREATE above, so it also covers a VoucherQuotations
                    // table that already existed. Each index is looked up by name in sys.indexes.
                    // The unique VoucherId index allows one quotation row per voucher.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[VoucherQuotations]', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VoucherQuotations_VoucherId' AND object_id = OBJECT_ID(N'[dbo].[VoucherQuotations]'))
        CREATE UNIQUE NONCLUSTERED INDEX [IX_VoucherQuotations_VoucherId] ON [dbo].[VoucherQuotations] ([VoucherId]);
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VoucherQuotations_CompanyId' AND object_id = OBJECT_ID(N'[dbo].[VoucherQuotations]'))
        CREATE NONCLUSTERED INDEX [IX_VoucherQuotations_CompanyId] ON [dbo].[VoucherQuotations] ([CompanyId]);
END
");
                    // Needs Vouchers and Companies for its two foreign keys. The unique index
                    // added later on SalesOrderVoucherId limits each sales order to one checkout
                    // row. The discount columns default to 0 and Source to 'Portal' for inserts
                    // that omit them.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[OrderCheckouts]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Vouchers]', N'U') IS NOT NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[OrderCheckouts] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [SalesOrderVoucherId] UNIQUEIDENTIFIER NOT NULL,
        [LedgerId] UNIQUEIDENTIFIER NULL,
        [OfferTitle] NVARCHAR(200) NULL,
        [OfferDiscount] DECIMAL(18,4) NOT NULL CONSTRAINT [DF_OrderCheckouts_OfferDiscount] DEFAULT (0),
        [PointsDiscount] DECIMAL(18,4) NOT NULL CONSTRAINT [DF_OrderCheckouts_PointsDiscount] DEFAULT (0),
        [Source] NVARCHAR(20) NOT NULL CONSTRAINT [DF_OrderCheckouts_Source] DEFAULT (N'Portal'),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_OrderCheckouts_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_OrderCheckouts_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_OrderCheckouts] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_OrderCheckouts_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]),
        CONSTRAINT [FK_OrderCheckouts_Vouchers_SalesOrderVoucherId] FOREIGN KEY ([SalesOrderVoucherId]) REFERENCES [dbo].[Vouchers] ([Id])
    );
END
");
                    // This table has more prerequisites than any other here (Vouchers, Companies
                    // and Ledgers) because it declares five foreign keys; three of them point to
                    // Vouchers: the sales order, the receipt and the contra voucher.
                    // ClearingLedgerId and BankStatementLineId have no foreign key. Method, Status
                    // and ReconStatus are integers whose meaning lives in the mapping code, and
                    // ReconStatus starts at 0.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[OrderPayments]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Vouchers]', N'U') IS NOT NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
   AND OBJECT_ID(N'[dbo].[Ledgers]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[OrderPayments] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [SalesOrderVoucherId] UNIQUEIDENTIFIER NOT NULL,
        [LedgerId] UNIQUEIDENTIFIER NOT NULL,
        [Amount] DECIMAL(18,4) NOT NULL,
        [Method] INT NOT NULL,
        [Status] INT NOT NULL,
        [ReconStatus] INT NOT NULL CONSTRAINT [DF_OrderPayments_ReconStatus] DEFAULT (0),
        [Reference] NVARCHAR(100) NULL,
        [GatewayOrderId] NVARCHAR(100) NULL,
        [ReceiptVoucherId] UNIQUEIDENTIFIER NULL,
        [ClearingLedgerId] UNIQUEIDENTIFIER NULL,
        [ContraVoucherId] UNIQUEIDENTIFIER NULL,
        [ReceivedAtUtc] DATETIMEOFFSET NULL,
        [ReconciledAtUtc] DATETIMEOFFSET NULL,
        [ReconciledByUserId] UNIQUEIDENTIFIER NULL,
        [BankStatementLineId] UNIQUEIDENTIFIER NULL,
        [ReconNote] NVARCHAR(500) NULL,
        [RecordedBy] NVARCHAR(20) NOT NULL CONSTRAINT [DF_OrderPayments_RecordedBy] DEFAULT (N'Dealer'),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_OrderPayments_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_OrderPayments_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_OrderPayments] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_OrderPayments_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]),
        CONSTRAINT [FK_OrderPayments_Vouchers_SalesOrderVoucherId] FOREIGN KEY ([SalesOrderVoucherId]) REFERENCES [dbo].[Vouchers] ([Id]),
        CONSTRAINT [FK_OrderPayments_Ledgers_LedgerId] FOREIGN KEY ([LedgerId]) REFERENCES [dbo].[Ledgers] ([Id]),
        CONSTRAINT [FK_OrderPayments_Vouchers_ReceiptVoucherId] FOREIGN KEY ([ReceiptVoucherId]) REFERENCES [dbo].[Vouchers] ([Id]),
        CONSTRAINT [FK_OrderPayments_Vouchers_ContraVoucherId] FOREIGN KEY ([ContraVoucherId]) REFERENCES [dbo].[Vouchers] ([Id])
    );
END
");
                    // Declares only a Companies foreign key; MatchedOrderPaymentId is a plain
                    // column. Status defaults to 1 rather than 0. FileName and Description default
                    // to empty strings, so inserts that omit them still satisfy NOT NULL.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[BankStatementLines]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[BankStatementLines] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [ImportBatchId] UNIQUEIDENTIFIER NOT NULL,
        [FileName] NVARCHAR(260) NOT NULL CONSTRAINT [DF_BankStatementLines_FileName] DEFAULT (N''),
        [LineDate] DATE NOT NULL,
        [Description] NVARCHAR(500) NOT NULL CONSTRAINT [DF_BankStatementLines_Description] DEFAULT (N''),
        [Reference] NVARCHAR(100) NULL,
        [Credit] DECIMAL(18,4) NOT NULL,
        [Balance] DECIMAL(18,4) NULL,
        [LineHash] NVARCHAR(64) NOT NULL,
        [Status] INT NOT NULL CONSTRAINT [DF_BankStatementLines_Status] DEFAULT (1),
        [MatchedOrderPaymentId] UNIQUEIDENTIFIER NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_BankStatementLines_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_BankStatementLines_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_BankStatementLines] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_BankStatementLines_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
");
                    // Runs after all three CREATE blocks, so it indexes tables created moments ago
                    // as well as older ones. The unique (CompanyId, LineHash) index rejects a
                    // second row with the same LineHash within one company, while another company
                    // may hold the same hash.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[OrderCheckouts]', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_OrderCheckouts_SalesOrderVoucherId' AND object_id = OBJECT_ID(N'[dbo].[OrderCheckouts]'))
        CREATE UNIQUE NONCLUSTERED INDEX [IX_OrderCheckouts_SalesOrderVoucherId] ON [dbo].[OrderCheckouts] ([SalesOrderVoucherId]);
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_OrderCheckouts_CompanyId' AND object_id = OBJECT_ID(N'[dbo].[OrderCheckouts]'))
        CREATE NONCLUSTERED INDEX [IX_OrderCheckouts_CompanyId] ON [dbo].[OrderCheckouts] ([CompanyId]);
END
IF OBJECT_ID(N'[dbo].[OrderPayments]', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_OrderPayments_SalesOrderVoucherId' AND object_id = OBJECT_ID(N'[dbo].[OrderPayments]'))
        CREATE NONCLUSTERED INDEX [IX_OrderPayments_SalesOrderVoucherId] ON [dbo].[OrderPayments] ([SalesOrderVoucherId]);
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_OrderPayments_CompanyId_ReconStatus' AND object_id = OBJECT_ID(N'[dbo].[OrderPayments]'))
        CREATE NONCLUSTERED INDEX [IX_OrderPayments_CompanyId_ReconStatus] ON [dbo].[OrderPayments] ([CompanyId], [ReconStatus]);
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_OrderPayments_GatewayOrderId' AND object_id = OBJECT_ID(N'[dbo].[OrderPayments]'))
        CREATE NONCLUSTERED INDEX [IX_OrderPayments_GatewayOrderId] ON [dbo].[OrderPayments] ([GatewayOrderId]);
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_OrderPayments_LedgerId' AND object_id = OBJECT_ID(N'[dbo].[OrderPayments]'))
        CREATE NONCLUSTERED INDEX [IX_OrderPayments_LedgerId] ON [dbo].[OrderPayments] ([LedgerId]);
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_OrderPayments_ReceiptVoucherId' AND object_id = OBJECT_ID(N'[dbo].[OrderPayments]'))
        CREATE NONCLUSTERED INDEX [IX_OrderPayments_ReceiptVoucherId] ON [dbo].[OrderPayments] ([ReceiptVoucherId]);
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_OrderPayments_ContraVoucherId' AND object_id = OBJECT_ID(N'[dbo].[OrderPayments]'))
        CREATE NONCLUSTERED INDEX [IX_OrderPayments_ContraVoucherId] ON [dbo].[OrderPayments] ([ContraVoucherId]);
END
IF OBJECT_ID(N'[dbo].[BankStatementLines]', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_BankStatementLines_CompanyId_LineHash' AND object_id = OBJECT_ID(N'[dbo].[BankStatementLines]'))
        CREATE UNIQUE NONCLUSTERED INDEX [IX_BankStatementLines_CompanyId_LineHash] ON [dbo].[BankStatementLines] ([CompanyId], [LineHash]);
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_BankStatementLines_CompanyId_Status' AND object_id = OBJECT_ID(N'[dbo].[BankStatementLines]'))
        CREATE NONCLUSTERED INDEX [IX_BankStatementLines_CompanyId_Status] ON [dbo].[BankStatementLines] ([CompanyId], [Status]);
END
");
                    // The unique filtered index is built only when no two non-deleted users share
                    // a PartyLedgerId. On existing duplicates, CREATE UNIQUE INDEX would fail and
                    // the outer catch would end the rest of the heal. Example: two active users
                    // pointing to one ledger make this batch do nothing on every start until one
                    // of them is deleted or changed. NULLs and deleted rows fall outside the
                    // filter, so any number of them may repeat.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Users]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Users', N'PartyLedgerId') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Users_PartyLedgerId' AND object_id = OBJECT_ID(N'[dbo].[Users]'))
   AND NOT EXISTS (SELECT 1 FROM [dbo].[Users] WHERE [PartyLedgerId] IS NOT NULL AND [IsDeleted] = 0 GROUP BY [PartyLedgerId] HAVING COUNT(*) > 1)
BEGIN
    EXEC sp_executesql N'CREATE UNIQUE NONCLUSTERED INDEX [UX_Users_PartyLedgerId] ON [dbo].[Users] ([PartyLedgerId]) WHERE [PartyLedgerId] IS NOT NULL AND [IsDeleted] = 0';
END
");
                    // Placed after the CREATE TABLE block, which lacks Subject and Greeting, so
                    // new and older quotation tables both gain them here. COL_LENGTH is also NULL
                    // when the table is missing, which is why each line checks OBJECT_ID as well.
                    await db.Database.ExecuteSqlRawAsync(@"
IF COL_LENGTH(N'dbo.VoucherQuotations', N'Subject') IS NULL AND OBJECT_ID(N'[dbo].[VoucherQuotations]', N'U') IS NOT NULL
    ALTER TABLE [dbo].[VoucherQuotations] ADD [Subject] NVARCHAR(300) NULL;
IF COL_LENGTH(N'dbo.VoucherQuotations', N'Greeting') IS NULL AND OBJECT_ID(N'[dbo].[VoucherQuotations]', N'U') IS NOT NULL
    ALTER TABLE [dbo].[VoucherQuotations] ADD [Greeting] NVARCHAR(1500) NULL;
");
                    // Body is capped at NVARCHAR(4000) and IsDefault defaults to 0. This batch
                    // puts no limit on how many templates a company marks as default.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[QuotationTermTemplates]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[QuotationTermTemplates] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [Title] NVARCHAR(100) NOT NULL,
        [Body] NVARCHAR(4000) NOT NULL,
        [IsDefault] BIT NOT NULL CONSTRAINT [DF_QuotationTermTemplates_IsDefault] DEFAULT (0),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_QuotationTermTemplates_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_QuotationTermTemplates_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_QuotationTermTemplates] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_QuotationTermTemplates_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
");
                    // DefaultValidityDays starts at 15 for inserts that omit it. The company index
                    // created two batches later is unique, so each company holds at most one
                    // settings row.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[QuotationSettings]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[QuotationSettings] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [DefaultValidityDays] INT NOT NULL CONSTRAINT [DF_QuotationSettings_DefaultValidityDays] DEFAULT (15),
        [DefaultSubject] NVARCHAR(300) NULL,
        [DefaultGreeting] NVARCHAR(1500) NULL,
        [DefaultBankLedgerId] UNIQUEIDENTIFIER NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_QuotationSettings_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_QuotationSettings_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_QuotationSettings] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_QuotationSettings_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
");
                    // Both indexes are kept apart from their CREATE blocks, so tables that already
                    // existed get them too. The QuotationSettings index is unique and the
                    // term-template index is not.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[QuotationTermTemplates]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_QuotationTermTemplates_CompanyId' AND object_id = OBJECT_ID(N'[dbo].[QuotationTermTemplates]'))
    CREATE NONCLUSTERED INDEX [IX_QuotationTermTemplates_CompanyId] ON [dbo].[QuotationTermTemplates] ([CompanyId]);
IF OBJECT_ID(N'[dbo].[QuotationSettings]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_QuotationSettings_CompanyId' AND object_id = OBJECT_ID(N'[dbo].[QuotationSettings]'))
    CREATE UNIQUE NONCLUSTERED INDEX [IX_QuotationSettings_CompanyId] ON [dbo].[QuotationSettings] ([CompanyId]);
");
                    // Drivers carries both IsActive and IsDeleted. The company index added later
                    // is non-unique, so driver names may repeat within a company.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Drivers]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[Drivers] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [Name] NVARCHAR(100) NOT NULL,
        [PhoneNumber] NVARCHAR(20) NULL,
        [LicenseNumber] NVARCHAR(30) NULL,
        [IsActive] BIT NOT NULL CONSTRAINT [DF_Drivers_IsActive] DEFAULT (1),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_Drivers_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_Drivers_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_Drivers] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_Drivers_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
");
                    // RegistrationNumber is limited to 15 characters. DefaultDriverId has no
                    // foreign key to Drivers, so creating Vehicles does not depend on the Drivers
                    // batch having succeeded.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Vehicles]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[Vehicles] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [RegistrationNumber] NVARCHAR(15) NOT NULL,
        [VehicleType] NVARCHAR(50) NULL,
        [DefaultDriverId] UNIQUEIDENTIFIER NULL,
        [IsActive] BIT NOT NULL CONSTRAINT [DF_Vehicles_IsActive] DEFAULT (1),
        [GpsEnabled] BIT NOT NULL CONSTRAINT [DF_Vehicles_GpsEnabled] DEFAULT (0),
        [GpsDeviceId] NVARCHAR(100) NULL,
        [GpsProvider] NVARCHAR(100) NULL,
        [TrackingUrlTemplate] NVARCHAR(500) NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_Vehicles_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_Vehicles_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_Vehicles] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_Vehicles_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
");
                    // Unique on (CompanyId, RegistrationNumber) but filtered to IsDeleted = 0, so
                    // a soft-deleted vehicle frees its number: one active vehicle may share a
                    // number with any count of deleted rows. The filtered index goes through
                    // sp_executesql, so its text is compiled only when the guard passes.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Drivers]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Drivers_CompanyId' AND object_id = OBJECT_ID(N'[dbo].[Drivers]'))
    CREATE NONCLUSTERED INDEX [IX_Drivers_CompanyId] ON [dbo].[Drivers] ([CompanyId]);
IF OBJECT_ID(N'[dbo].[Vehicles]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Vehicles_CompanyId_RegistrationNumber' AND object_id = OBJECT_ID(N'[dbo].[Vehicles]'))
    EXEC sp_executesql N'CREATE UNIQUE NONCLUSTERED INDEX [UX_Vehicles_CompanyId_RegistrationNumber] ON [dbo].[Vehicles] ([CompanyId], [RegistrationNumber]) WHERE [IsDeleted] = 0';
");
                    // Needs Companies, Users and Vouchers for three foreign keys. VoucherId is
                    // nullable, so a notification may exist without a voucher. ReadAtUtc has no
                    // default, so new rows start with it NULL.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[StaffNotifications]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
   AND OBJECT_ID(N'[dbo].[Users]', N'U') IS NOT NULL
   AND OBJECT_ID(N'[dbo].[Vouchers]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[StaffNotifications] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [RecipientUserId] UNIQUEIDENTIFIER NOT NULL,
        [VoucherId] UNIQUEIDENTIFIER NULL,
        [Kind] INT NOT NULL,
        [Title] NVARCHAR(200) NOT NULL,
        [Message] NVARCHAR(1000) NOT NULL,
        [ReadAtUtc] DATETIMEOFFSET NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_StaffNotifications_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_StaffNotifications_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_StaffNotifications] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_StaffNotifications_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]),
        CONSTRAINT [FK_StaffNotifications_Users_RecipientUserId] FOREIGN KEY ([RecipientUserId]) REFERENCES [dbo].[Users] ([Id]),
        CONSTRAINT [FK_StaffNotifications_Vouchers_VoucherId] FOREIGN KEY ([VoucherId]) REFERENCES [dbo].[Vouchers] ([Id])
    );
END
");
                    // The composite index runs CompanyId, RecipientUserId, then CreatedAtUtc,
                    // which suits listing one user's notifications by time. The two single-column
                    // indexes cover the recipient and voucher foreign key columns on their own.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[StaffNotifications]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_StaffNotifications_CompanyId_RecipientUserId_CreatedAtUtc' AND object_id = OBJECT_ID(N'[dbo].[StaffNotifications]'))
    CREATE NONCLUSTERED INDEX [IX_StaffNotifications_CompanyId_RecipientUserId_CreatedAtUtc] ON [dbo].[StaffNotifications] ([CompanyId], [RecipientUserId], [CreatedAtUtc]);
IF OBJECT_ID(N'[dbo].[StaffNotifications]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_StaffNotifications_RecipientUserId' AND object_id = OBJECT_ID(N'[dbo].[StaffNotifications]'))
    CREATE NONCLUSTERED INDEX [IX_StaffNotifications_RecipientUserId] ON [dbo].[StaffNotifications] ([RecipientUserId]);
IF OBJECT_ID(N'[dbo].[StaffNotifications]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_StaffNotifications_VoucherId' AND object_id = OBJECT_ID(N'[dbo].[StaffNotifications]'))
    CREATE NONCLUSTERED INDEX [IX_StaffNotifications_VoucherId] ON [dbo].[StaffNotifications] ([VoucherId]);
");
                    // Nullable with no foreign key, so existing users keep NULL for
                    // DefaultCompanyId.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Users]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Users', N'DefaultCompanyId') IS NULL
    ALTER TABLE [dbo].[Users] ADD [DefaultCompanyId] UNIQUEIDENTIFIER NULL;
");
                    // A nullable DATETIMEOFFSET with no default, so every existing user holds NULL
                    // here.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Users]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Users', N'SupportAccessUntilUtc') IS NULL
    ALTER TABLE [dbo].[Users] ADD [SupportAccessUntilUtc] DATETIMEOFFSET NULL;
");
                    // Unlike most tables here, it declares no foreign keys and is guarded only on
                    // its own absence, so it is created even where Companies does not exist.
                    // CreatedAtUtc has no default, so every insert must supply it. The unique
                    // (CompanyId, VoucherId) index allows one row per voucher per company.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[HqBranchVouchers]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[HqBranchVouchers] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [VoucherId] uniqueidentifier NOT NULL,
        [VoucherNumber] nvarchar(100) NOT NULL,
        [VoucherTypeName] nvarchar(150) NOT NULL,
        [VoucherDate] date NOT NULL,
        [Amount] decimal(18,2) NOT NULL,
        [PayloadJson] nvarchar(max) NOT NULL,
        [ChecksumSha256] nvarchar(100) NOT NULL,
        [Revision] int NOT NULL CONSTRAINT [DF_HqBranchVouchers_Revision] DEFAULT 1,
        [Status] nvarchar(20) NOT NULL,
        [Attempts] int NOT NULL CONSTRAINT [DF_HqBranchVouchers_Attempts] DEFAULT 0,
        [LastError] nvarchar(2000) NULL,
        [DeliveredAtUtc] datetimeoffset NULL,
        [AppliedAtUtc] datetimeoffset NULL,
        [BranchVoucherNumber] nvarchar(100) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_HqBranchVouchers_IsDeleted] DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_HqBranchVouchers] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_HqBranchVouchers_CompanyId_VoucherId] ON [dbo].[HqBranchVouchers] ([CompanyId], [VoucherId]);
    CREATE NONCLUSTERED INDEX [IX_HqBranchVouchers_CompanyId_BranchId_Status] ON [dbo].[HqBranchVouchers] ([CompanyId], [BranchId], [Status]);
END
");
                    // A status table with no audit or soft-delete columns. The (CompanyId,
                    // BranchId) index is non-unique, so the schema allows several rows per branch.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[BranchDeviceStatuses]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BranchDeviceStatuses] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [AppVersion] nvarchar(50) NULL,
        [MachineName] nvarchar(100) NULL,
        [OsDescription] nvarchar(200) NULL,
        [PendingToSend] int NOT NULL CONSTRAINT [DF_BranchDeviceStatuses_Pending] DEFAULT 0,
        [FailedToSend] int NOT NULL CONSTRAINT [DF_BranchDeviceStatuses_Failed] DEFAULT 0,
        [StoppedToSend] int NOT NULL CONSTRAINT [DF_BranchDeviceStatuses_Stopped] DEFAULT 0,
        [OnHold] bit NOT NULL CONSTRAINT [DF_BranchDeviceStatuses_OnHold] DEFAULT 0,
        [LastSentAtUtc] datetimeoffset NULL,
        [LastProblem] nvarchar(1000) NULL,
        [ReportedAtUtc] datetimeoffset NOT NULL,
        CONSTRAINT [PK_BranchDeviceStatuses] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE NONCLUSTERED INDEX [IX_BranchDeviceStatuses_CompanyId_BranchId] ON [dbo].[BranchDeviceStatuses] ([CompanyId], [BranchId]);
END
");
                    // Three independent steps share this batch. Each PolicyJson column is added
                    // only where its table exists. UserBranchAccess gets a unique (CompanyId,
                    // UserId, BranchId) index, so a user can be granted a given branch once per
                    // company.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Branches]', N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Branches', N'PolicyJson') IS NULL
    ALTER TABLE [dbo].[Branches] ADD [PolicyJson] nvarchar(4000) NULL;
IF OBJECT_ID(N'[dbo].[BranchSyncIdentities]', N'U') IS NOT NULL AND COL_LENGTH(N'dbo.BranchSyncIdentities', N'PolicyJson') IS NULL
    ALTER TABLE [dbo].[BranchSyncIdentities] ADD [PolicyJson] nvarchar(4000) NULL;
IF OBJECT_ID(N'[dbo].[UserBranchAccess]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[UserBranchAccess] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [UserId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        CONSTRAINT [PK_UserBranchAccess] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_UserBranchAccess_CompanyId_UserId_BranchId] ON [dbo].[UserBranchAccess] ([CompanyId], [UserId], [BranchId]);
END
");
                    // FromDate and RunnerBranchId are NOT NULL with no default, so inserts must
                    // supply them. IntervalMinutes defaults to 30 and BranchIdsJson to '[]'. The
                    // index on (CompanyId, RunnerBranchId) is non-unique.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[TallyExportProfiles]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[TallyExportProfiles] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [Name] nvarchar(200) NOT NULL,
        [IsEnabled] bit NOT NULL CONSTRAINT [DF_TallyExportProfiles_IsEnabled] DEFAULT 1,
        [RunnerBranchId] uniqueidentifier NOT NULL,
        [BranchIdsJson] nvarchar(4000) NOT NULL CONSTRAINT [DF_TallyExportProfiles_BranchIds] DEFAULT N'[]',
        [PerBranch] bit NOT NULL CONSTRAINT [DF_TallyExportProfiles_PerBranch] DEFAULT 0,
        [TallyCompanyName] nvarchar(300) NULL,
        [WithInventory] bit NOT NULL CONSTRAINT [DF_TallyExportProfiles_WithInventory] DEFAULT 1,
        [IncludeMasters] bit NOT NULL CONSTRAINT [DF_TallyExportProfiles_IncludeMasters] DEFAULT 1,
        [FromDate] date NOT NULL,
        [IntervalMinutes] int NOT NULL CONSTRAINT [DF_TallyExportProfiles_Interval] DEFAULT 30,
        [RunRequested] bit NOT NULL CONSTRAINT [DF_TallyExportProfiles_RunRequested] DEFAULT 0,
        [WatermarkUtc] datetimeoffset NULL,
        [PendingWatermarkUtc] datetimeoffset NULL,
        [MastersSentAtUtc] datetimeoffset NULL,
        [LastRunAtUtc] datetimeoffset NULL,
        [LastSuccessAtUtc] datetimeoffset NULL,
        [LastRunOk] bit NULL,
        [LastMessage] nvarchar(2000) NULL,
        [LastCreated] int NOT NULL CONSTRAINT [DF_TallyExportProfiles_Created] DEFAULT 0,
        [LastAltered] int NOT NULL CONSTRAINT [DF_TallyExportProfiles_Altered] DEFAULT 0,
        [LastErrors] int NOT NULL CONSTRAINT [DF_TallyExportProfiles_Errors] DEFAULT 0,
        [LastMachine] nvarchar(100) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_TallyExportProfiles_IsDeleted] DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_TallyExportProfiles] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE NONCLUSTERED INDEX [IX_TallyExportProfiles_CompanyId_RunnerBranchId] ON [dbo].[TallyExportProfiles] ([CompanyId], [RunnerBranchId]);
END
");
                    // Two tables, each created together with its index in one block. SizeBytes,
                    // DatabaseBytes and ReceivedBytes are BIGINT, so sizes past the INT limit of
                    // 2,147,483,647 bytes (about 2 GB) fit. The unique (CompanyId, BranchId,
                    // Version) index on BranchDataSafeKeys allows one row per version per branch.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[BranchDataSafeBackups]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BranchDataSafeBackups] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [CredentialId] uniqueidentifier NOT NULL,
        [DeviceName] nvarchar(200) NOT NULL,
        [TakenAtUtc] datetimeoffset NOT NULL,
        [Status] nvarchar(20) NOT NULL,
        [SizeBytes] bigint NOT NULL,
        [Sha256] nvarchar(64) NOT NULL,
        [DatabaseBytes] bigint NOT NULL CONSTRAINT [DF_BranchDataSafeBackups_DatabaseBytes] DEFAULT 0,
        [KeyVersion] int NOT NULL CONSTRAINT [DF_BranchDataSafeBackups_KeyVersion] DEFAULT 1,
        [DatabaseName] nvarchar(200) NOT NULL,
        [AppVersion] nvarchar(50) NULL,
        [Vouchers] int NOT NULL CONSTRAINT [DF_BranchDataSafeBackups_Vouchers] DEFAULT 0,
        [LastVoucherDate] date NULL,
        [ReceivedBytes] bigint NOT NULL CONSTRAINT [DF_BranchDataSafeBackups_Received] DEFAULT 0,
        [CompletedAtUtc] datetimeoffset NULL,
        [FailureReason] nvarchar(1000) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_BranchDataSafeBackups_IsDeleted] DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_BranchDataSafeBackups] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE NONCLUSTERED INDEX [IX_BranchDataSafeBackups_CompanyId_BranchId_Status_TakenAtUtc] ON [dbo].[BranchDataSafeBackups] ([CompanyId], [BranchId], [Status], [TakenAtUtc]);
END
IF OBJECT_ID(N'[dbo].[BranchDataSafeKeys]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BranchDataSafeKeys] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [Version] int NOT NULL,
        [KeyBase64] nvarchar(100) NOT NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_BranchDataSafeKeys_IsDeleted] DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_BranchDataSafeKeys] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_BranchDataSafeKeys_CompanyId_BranchId_Version] ON [dbo].[BranchDataSafeKeys] ([CompanyId], [BranchId], [Version]);
END
");
                    // The UPDATE is wrapped in EXEC, so it is compiled only when it runs, after
                    // the ALTER above. A plain statement naming Mrp in the same batch would fail
                    // to compile on a database that lacks the column. Trace for 'MRP:123.45;Blue
                    // cotton': the number starts at position 5 and the semicolon sits at 11, so 6
                    // characters are read, Mrp becomes 123.45 and Description keeps 'Blue cotton'.
                    // Without a semicolon, 60 characters are read and Description becomes NULL.
                    // Rows that already have Mrp, or whose value does not cast above zero, are
                    // left alone.
                    await db.Database.ExecuteSqlRawAsync(@"
IF COL_LENGTH(N'dbo.StockItems', N'Mrp') IS NULL
    ALTER TABLE [dbo].[StockItems] ADD [Mrp] decimal(18,2) NULL;
IF COL_LENGTH(N'dbo.StockItems', N'ReorderLevel') IS NULL
    ALTER TABLE [dbo].[StockItems] ADD [ReorderLevel] decimal(18,3) NOT NULL CONSTRAINT [DF_StockItems_ReorderLevel] DEFAULT 0;
-- The desktop used to keep MRP inside Description as ""MRP:123.45"" (overwriting the description). Move it to the MRP column once.
EXEC(N'
UPDATE [dbo].[StockItems]
SET [Mrp] = TRY_CAST(LTRIM(RTRIM(SUBSTRING([Description], 5,
                CASE WHEN CHARINDEX(N'';'', [Description]) > 0 THEN CHARINDEX(N'';'', [Description]) - 5 ELSE 60 END))) AS decimal(18,2)),
    [Description] = CASE WHEN CHARINDEX(N'';'', [Description]) > 0
                         THEN NULLIF(LTRIM(RTRIM(SUBSTRING([Description], CHARINDEX(N'';'', [Description]) + 1, 4000))), N'''')
                         ELSE NULL END
WHERE [Mrp] IS NULL AND [Description] LIKE N''MRP:%''
  AND TRY_CAST(LTRIM(RTRIM(SUBSTRING([Description], 5,
                CASE WHEN CHARINDEX(N'';'', [Description]) > 0 THEN CHARINDEX(N'';'', [Description]) - 5 ELSE 60 END))) AS decimal(18,2)) > 0;');
");
                    // Four nullable text columns with no defaults, so every existing voucher type
                    // reads as having no abbreviation, print title, declaration or jurisdiction.
                    await db.Database.ExecuteSqlRawAsync(@"
IF COL_LENGTH(N'dbo.VoucherTypes', N'Abbreviation') IS NULL ALTER TABLE [dbo].[VoucherTypes] ADD [Abbreviation] nvarchar(10) NULL;
IF COL_LENGTH(N'dbo.VoucherTypes', N'PrintTitle') IS NULL ALTER TABLE [dbo].[VoucherTypes] ADD [PrintTitle] nvarchar(100) NULL;
IF COL_LENGTH(N'dbo.VoucherTypes', N'Declaration') IS NULL ALTER TABLE [dbo].[VoucherTypes] ADD [Declaration] nvarchar(1000) NULL;
IF COL_LENGTH(N'dbo.VoucherTypes', N'Jurisdiction') IS NULL ALTER TABLE [dbo].[VoucherTypes] ADD [Jurisdiction] nvarchar(100) NULL;
");
                    // NOT NULL with DEFAULT 0, so every existing company receives 0. The meaning
                    // of each integer is set by whatever code maps this column.
                    await db.Database.ExecuteSqlRawAsync(@"
IF COL_LENGTH(N'dbo.Companies', N'InvoiceEditApproval') IS NULL ALTER TABLE [dbo].[Companies] ADD [InvoiceEditApproval] int NOT NULL CONSTRAINT [DF_Companies_InvoiceEditApproval] DEFAULT 0;
");
                    // All three width columns are NOT NULL with DEFAULT (3), so existing settings
                    // rows read 3 for each. The checks run inside the table guard, so a database
                    // without BarcodeGenerationSettings is unaffected.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[BarcodeGenerationSettings]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.BarcodeGenerationSettings', N'GroupCodeWidth') IS NULL
        ALTER TABLE [dbo].[BarcodeGenerationSettings] ADD [GroupCodeWidth] INT NOT NULL CONSTRAINT [DF_BarcodeGenerationSettings_GroupCodeWidth] DEFAULT (3);
    IF COL_LENGTH(N'dbo.BarcodeGenerationSettings', N'CategoryCodeWidth') IS NULL
        ALTER TABLE [dbo].[BarcodeGenerationSettings] ADD [CategoryCodeWidth] INT NOT NULL CONSTRAINT [DF_BarcodeGenerationSettings_CategoryCodeWidth] DEFAULT (3);
    IF COL_LENGTH(N'dbo.BarcodeGenerationSettings', N'ItemCodeWidth') IS NULL
        ALTER TABLE [dbo].[BarcodeGenerationSettings] ADD [ItemCodeWidth] INT NOT NULL CONSTRAINT [DF_BarcodeGenerationSettings_ItemCodeWidth] DEFAULT (3);
END
");
                    // Nullable and with no index, so the schema does not require group codes to be
                    // unique.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[StockItemGroups]', N'U') IS NOT NULL AND COL_LENGTH(N'dbo.StockItemGroups', N'Code') IS NULL
    ALTER TABLE [dbo].[StockItemGroups] ADD [Code] NVARCHAR(50) NULL;
");
                    // One batch builds the route data in dependency order: SalesRoutes and its
                    // filtered unique name index, then Ledgers.RouteId with an index filtered to
                    // non-NULL routes, then LoadSheets, then LoadSheetVouchers, which needs
                    // LoadSheets for its foreign key. That link uses ON DELETE CASCADE, so a hard
                    // delete of a load sheet removes its voucher links. An error anywhere here
                    // surfaces as an exception, and the outer catch then ends the whole heal.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[SalesRoutes]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[SalesRoutes] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [Name] NVARCHAR(100) NOT NULL,
        [Code] NVARCHAR(20) NULL,
        [Area] NVARCHAR(200) NULL,
        [VisitDays] NVARCHAR(50) NULL,
        [SalesmanId] UNIQUEIDENTIFIER NULL,
        [DefaultVehicleId] UNIQUEIDENTIFIER NULL,
        [SortOrder] INT NOT NULL CONSTRAINT [DF_SalesRoutes_SortOrder] DEFAULT (0),
        [Remarks] NVARCHAR(500) NULL,
        [IsActive] BIT NOT NULL CONSTRAINT [DF_SalesRoutes_IsActive] DEFAULT (1),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_SalesRoutes_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_SalesRoutes_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_SalesRoutes] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_SalesRoutes_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
IF OBJECT_ID(N'[dbo].[SalesRoutes]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_SalesRoutes_CompanyId_Name' AND object_id = OBJECT_ID(N'[dbo].[SalesRoutes]'))
    EXEC sp_executesql N'CREATE UNIQUE NONCLUSTERED INDEX [UX_SalesRoutes_CompanyId_Name] ON [dbo].[SalesRoutes] ([CompanyId], [Name]) WHERE [IsDeleted] = 0';

IF OBJECT_ID(N'[dbo].[Ledgers]', N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Ledgers', N'RouteId') IS NULL
    ALTER TABLE [dbo].[Ledgers] ADD [RouteId] UNIQUEIDENTIFIER NULL;
IF OBJECT_ID(N'[dbo].[Ledgers]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Ledgers_CompanyId_RouteId' AND object_id = OBJECT_ID(N'[dbo].[Ledgers]'))
    EXEC sp_executesql N'CREATE NONCLUSTERED INDEX [IX_Ledgers_CompanyId_RouteId] ON [dbo].[Ledgers] ([CompanyId], [RouteId]) WHERE [RouteId] IS NOT NULL';

IF OBJECT_ID(N'[dbo].[LoadSheets]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[LoadSheets] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [BranchId] UNIQUEIDENTIFIER NULL,
        [Number] NVARCHAR(30) NOT NULL,
        [SheetDate] DATE NOT NULL,
        [Status] INT NOT NULL CONSTRAINT [DF_LoadSheets_Status] DEFAULT (1),
        [RouteId] UNIQUEIDENTIFIER NULL,
        [RouteName] NVARCHAR(100) NULL,
        [VehicleId] UNIQUEIDENTIFIER NULL,
        [VehicleNumber] NVARCHAR(100) NULL,
        [DriverId] UNIQUEIDENTIFIER NULL,
        [DriverName] NVARCHAR(100) NULL,
        [DriverPhone] NVARCHAR(20) NULL,
        [HelperName] NVARCHAR(100) NULL,
        [Remarks] NVARCHAR(1000) NULL,
        [LoadedAtUtc] DATETIMEOFFSET NULL,
        [DispatchedAtUtc] DATETIMEOFFSET NULL,
        [DeliveredAtUtc] DATETIMEOFFSET NULL,
        [TotalParties] INT NOT NULL CONSTRAINT [DF_LoadSheets_TotalParties] DEFAULT (0),
        [TotalBills] INT NOT NULL CONSTRAINT [DF_LoadSheets_TotalBills] DEFAULT (0),
        [TotalQuantity] DECIMAL(18,3) NOT NULL CONSTRAINT [DF_LoadSheets_TotalQuantity] DEFAULT (0),
        [TotalAmount] DECIMAL(18,2) NOT NULL CONSTRAINT [DF_LoadSheets_TotalAmount] DEFAULT (0),
        [TotalWeight] DECIMAL(18,3) NOT NULL CONSTRAINT [DF_LoadSheets_TotalWeight] DEFAULT (0),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_LoadSheets_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_LoadSheets_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_LoadSheets] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_LoadSheets_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
IF OBJECT_ID(N'[dbo].[LoadSheets]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_LoadSheets_CompanyId_Number' AND object_id = OBJECT_ID(N'[dbo].[LoadSheets]'))
    EXEC sp_executesql N'CREATE UNIQUE NONCLUSTERED INDEX [UX_LoadSheets_CompanyId_Number] ON [dbo].[LoadSheets] ([CompanyId], [Number]) WHERE [IsDeleted] = 0';
IF OBJECT_ID(N'[dbo].[LoadSheets]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_LoadSheets_CompanyId_SheetDate' AND object_id = OBJECT_ID(N'[dbo].[LoadSheets]'))
    CREATE NONCLUSTERED INDEX [IX_LoadSheets_CompanyId_SheetDate] ON [dbo].[LoadSheets] ([CompanyId], [SheetDate]);

IF OBJECT_ID(N'[dbo].[LoadSheetVouchers]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[LoadSheets]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[LoadSheetVouchers] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [LoadSheetId] UNIQUEIDENTIFIER NOT NULL,
        [VoucherId] UNIQUEIDENTIFIER NOT NULL,
        [Sequence] INT NOT NULL CONSTRAINT [DF_LoadSheetVouchers_Sequence] DEFAULT (0),
        CONSTRAINT [PK_LoadSheetVouchers] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_LoadSheetVouchers_LoadSheets_LoadSheetId] FOREIGN KEY ([LoadSheetId]) REFERENCES [dbo].[LoadSheets] ([Id]) ON DELETE CASCADE
    );
    CREATE NONCLUSTERED INDEX [IX_LoadSheetVouchers_LoadSheetId] ON [dbo].[LoadSheetVouchers] ([LoadSheetId]);
    CREATE NONCLUSTERED INDEX [IX_LoadSheetVouchers_VoucherId] ON [dbo].[LoadSheetVouchers] ([VoucherId]);
END
");
                    // Requires both Companies and Ledgers for its foreign keys; VoucherId is
                    // nullable and has no foreign key. The (CompanyId, LedgerId, AsOfDate) index
                    // is non-unique, so the schema allows several confirmations for the same
                    // ledger and date.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[BalanceConfirmations]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL AND OBJECT_ID(N'[dbo].[Ledgers]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[BalanceConfirmations] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [LedgerId] UNIQUEIDENTIFIER NOT NULL,
        [VoucherId] UNIQUEIDENTIFIER NULL,
        [AsOfDate] DATE NOT NULL,
        [Balance] DECIMAL(18,2) NOT NULL,
        [BalanceType] INT NOT NULL,
        [Status] INT NOT NULL,
        [PartyBalance] DECIMAL(18,2) NULL,
        [PartyBalanceType] INT NULL,
        [Method] NVARCHAR(40) NOT NULL,
        [ConfirmedBy] NVARCHAR(150) NULL,
        [ReceivedOn] DATE NOT NULL,
        [Note] NVARCHAR(500) NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_BalanceConfirmations_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_BalanceConfirmations_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_BalanceConfirmations] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_BalanceConfirmations_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]),
        CONSTRAINT [FK_BalanceConfirmations_Ledgers_LedgerId] FOREIGN KEY ([LedgerId]) REFERENCES [dbo].[Ledgers] ([Id])
    );
    CREATE NONCLUSTERED INDEX [IX_BalanceConfirmations_CompanyId_LedgerId_AsOfDate] ON [dbo].[BalanceConfirmations] ([CompanyId], [LedgerId], [AsOfDate]);
    CREATE NONCLUSTERED INDEX [IX_BalanceConfirmations_LedgerId] ON [dbo].[BalanceConfirmations] ([LedgerId]);
END
");
                    // Both are mapping tables without foreign keys. BranchLogins is unique on
                    // (CompanyId, BranchId, UserId), so a user holds one RoleId per branch.
                    // HqManagedUsers is unique on (CompanyId, HqUserId), so each HqUserId maps to
                    // one LocalUserId per company.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[BranchLogins]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BranchLogins] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [UserId] uniqueidentifier NOT NULL,
        [RoleId] uniqueidentifier NOT NULL,
        CONSTRAINT [PK_BranchLogins] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_BranchLogins_CompanyId_BranchId_UserId] ON [dbo].[BranchLogins] ([CompanyId], [BranchId], [UserId]);
    CREATE NONCLUSTERED INDEX [IX_BranchLogins_UserId] ON [dbo].[BranchLogins] ([UserId]);
END
IF OBJECT_ID(N'[dbo].[HqManagedUsers]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[HqManagedUsers] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [HqUserId] uniqueidentifier NOT NULL,
        [LocalUserId] uniqueidentifier NOT NULL,
        CONSTRAINT [PK_HqManagedUsers] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_HqManagedUsers_CompanyId_HqUserId] ON [dbo].[HqManagedUsers] ([CompanyId], [HqUserId]);
    CREATE NONCLUSTERED INDEX [IX_HqManagedUsers_LocalUserId] ON [dbo].[HqManagedUsers] ([LocalUserId]);
END
");
                    // CreatedAtUtc here is DATETIME2, unlike the DATETIMEOFFSET audit columns
                    // elsewhere, so its values carry no offset. The unique VoucherId index gives
                    // each voucher at most one reference row.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[CreditNoteReferences]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[CreditNoteReferences] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [Kind] int NOT NULL,
        [VoucherId] uniqueidentifier NOT NULL,
        [LedgerId] uniqueidentifier NOT NULL,
        [SourceInvoiceVoucherId] uniqueidentifier NULL,
        [PartyLedgerId] uniqueidentifier NULL,
        [CustomerName] nvarchar(150) NULL,
        [CustomerPhone] nvarchar(20) NULL,
        [IsRedeemable] bit NOT NULL,
        [CreatedAtUtc] datetime2 NOT NULL,
        CONSTRAINT [PK_CreditNoteReferences] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_CreditNoteReferences_VoucherId] ON [dbo].[CreditNoteReferences] ([VoucherId]);
    CREATE NONCLUSTERED INDEX [IX_CreditNoteReferences_CompanyId_SourceInvoiceVoucherId] ON [dbo].[CreditNoteReferences] ([CompanyId], [SourceInvoiceVoucherId]);
    CREATE NONCLUSTERED INDEX [IX_CreditNoteReferences_CompanyId_Kind_LedgerId] ON [dbo].[CreditNoteReferences] ([CompanyId], [Kind], [LedgerId]);
END
");
                    // Unique on CompanyId, so each company has at most one snapshot row. Storing a
                    // newer snapshot for the same company has to update that row, because a second
                    // insert fails on the index.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[NetworkStockSnapshots]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[NetworkStockSnapshots] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [PayloadJson] nvarchar(max) NOT NULL,
        [GeneratedAtUtc] datetime2 NOT NULL,
        [ReceivedAtUtc] datetime2 NOT NULL,
        CONSTRAINT [PK_NetworkStockSnapshots] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_NetworkStockSnapshots_CompanyId] ON [dbo].[NetworkStockSnapshots] ([CompanyId]);
END
");
                    // Two nullable integers with no defaults, so existing companies read NULL for
                    // both costing settings.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.Companies', N'MarginCostingMethod') IS NULL
        ALTER TABLE [dbo].[Companies] ADD [MarginCostingMethod] INT NULL;

    IF COL_LENGTH(N'dbo.Companies', N'ProductionCostBasis') IS NULL
        ALTER TABLE [dbo].[Companies] ADD [ProductionCostBasis] INT NULL;
END
");
                    // Created with a unique index filtered to IsDeleted = 0, written directly
                    // inside the block, so each company has one active row per rate. An active
                    // 18.00 and a deleted 18.00 may coexist; two active 18.00 rows may not.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[GstTaxRates]', N'U') IS NULL AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[GstTaxRates] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [RatePercent] decimal(5,2) NOT NULL,
        [Description] nvarchar(100) NULL,
        [IsActive] bit NOT NULL CONSTRAINT [DF_GstTaxRates_IsActive] DEFAULT (1),
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_GstTaxRates_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_GstTaxRates] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_GstTaxRates_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE UNIQUE NONCLUSTERED INDEX [UX_GstTaxRates_CompanyId_RatePercent] ON [dbo].[GstTaxRates] ([CompanyId], [RatePercent]) WHERE [IsDeleted] = 0;
END
");
                    // Both columns are NOT NULL with DEFAULT 0, so existing companies start with
                    // the alert off and a percent of 0.00. DECIMAL(5,2) caps the percent at
                    // 999.99.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.Companies', N'PurchaseRateAlertEnabled') IS NULL
        ALTER TABLE [dbo].[Companies] ADD [PurchaseRateAlertEnabled] bit NOT NULL CONSTRAINT [DF_Companies_PurchaseRateAlertEnabled] DEFAULT 0;
    IF COL_LENGTH(N'dbo.Companies', N'PurchaseRateAlertPercent') IS NULL
        ALTER TABLE [dbo].[Companies] ADD [PurchaseRateAlertPercent] decimal(5,2) NOT NULL CONSTRAINT [DF_Companies_PurchaseRateAlertPercent] DEFAULT 0;
END
");
                    // Two unrelated tables share this batch, each created with its index. The
                    // (CompanyId, Kind) and (CompanyId, Name) indexes are non-unique, so kinds and
                    // names may repeat within a company.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[PrintLayouts]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[PrintLayouts] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [Name] nvarchar(120) NOT NULL,
        [Kind] nvarchar(20) NOT NULL,
        [DefaultFor] nvarchar(400) NULL,
        [LayoutJson] nvarchar(max) NOT NULL,
        [IsActive] bit NOT NULL CONSTRAINT [DF_PrintLayouts_IsActive] DEFAULT (1),
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_PrintLayouts_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_PrintLayouts] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_PrintLayouts_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE NONCLUSTERED INDEX [IX_PrintLayouts_CompanyId_Kind] ON [dbo].[PrintLayouts] ([CompanyId], [Kind]);
END
IF OBJECT_ID(N'[dbo].[CustomReports]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[CustomReports] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [Name] nvarchar(120) NOT NULL,
        [Source] nvarchar(40) NOT NULL,
        [Description] nvarchar(500) NULL,
        [DefinitionJson] nvarchar(max) NOT NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_CustomReports_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_CustomReports] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_CustomReports_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE NONCLUSTERED INDEX [IX_CustomReports_CompanyId_Name] ON [dbo].[CustomReports] ([CompanyId], [Name]);
END
");
                    // The trailing ALTER relies on COL_LENGTH reporting bytes. NVARCHAR stores two
                    // bytes per character, so NVARCHAR(50) reports 100. A column created narrower,
                    // say NVARCHAR(30) at 60 bytes, is widened to NVARCHAR(50); at 100 bytes or
                    // more it is left alone, so this step never shrinks the column.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[RouteCollections]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[RouteCollections] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NULL,
        [Number] nvarchar(30) NOT NULL,
        [CollectionDate] date NOT NULL,
        [Status] int NOT NULL,
        [RouteId] uniqueidentifier NULL,
        [RouteName] nvarchar(100) NULL,
        [LoadSheetId] uniqueidentifier NULL,
        [LoadSheetNumber] nvarchar(30) NULL,
        [CollectorName] nvarchar(100) NOT NULL,
        [CollectorPhone] nvarchar(20) NULL,
        [Remarks] nvarchar(500) NULL,
        [CashLedgerId] uniqueidentifier NOT NULL,
        [ReceiptVoucherId] uniqueidentifier NULL,
        [ReceiptVoucherNumber] nvarchar(50) NULL,
        [CustomerCount] int NOT NULL,
        [TotalAmount] decimal(18,2) NOT NULL,
        [LinesJson] nvarchar(max) NOT NULL,
        [HandedOverAtUtc] datetimeoffset NULL,
        [HandedOverTo] nvarchar(100) NULL,
        [HandedOverAmount] decimal(18,2) NULL,
        [HandOverNote] nvarchar(500) NULL,
        [CancelReason] nvarchar(500) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_RouteCollections_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_RouteCollections] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_RouteCollections_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE UNIQUE NONCLUSTERED INDEX [UX_RouteCollections_CompanyId_Number] ON [dbo].[RouteCollections] ([CompanyId], [Number]);
    CREATE NONCLUSTERED INDEX [IX_RouteCollections_CompanyId_CollectionDate] ON [dbo].[RouteCollections] ([CompanyId], [CollectionDate]);
END
IF COL_LENGTH(N'dbo.RouteCollections', N'ReceiptVoucherNumber') IS NOT NULL AND COL_LENGTH(N'dbo.RouteCollections', N'ReceiptVoucherNumber') < 100
    ALTER TABLE [dbo].[RouteCollections] ALTER COLUMN [ReceiptVoucherNumber] nvarchar(50) NULL;
");
                    // A nullable NVARCHAR(MAX) JSON column with no default, so existing companies
                    // hold NULL.
                    await db.Database.ExecuteSqlRawAsync(@"
IF COL_LENGTH(N'dbo.Companies', N'EntryAlertsJson') IS NULL
    ALTER TABLE [dbo].[Companies] ADD [EntryAlertsJson] nvarchar(max) NULL;
");
                    // SupplierLedgerId has no foreign key. The (CompanyId, SupplierLedgerId) index
                    // is non-unique, so a supplier may have several schemes. SlabsJson is NOT NULL
                    // with no default, so each insert must supply it.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[SupplierSchemes]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[SupplierSchemes] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [Name] nvarchar(100) NOT NULL,
        [SupplierLedgerId] uniqueidentifier NOT NULL,
        [Brand] nvarchar(100) NULL,
        [Period] int NOT NULL,
        [Basis] int NOT NULL,
        [ItemGroupId] uniqueidentifier NULL,
        [ValidFrom] date NOT NULL,
        [ValidTo] date NOT NULL,
        [SlabsJson] nvarchar(max) NOT NULL,
        [Notes] nvarchar(500) NULL,
        [IsActive] bit NOT NULL CONSTRAINT [DF_SupplierSchemes_IsActive] DEFAULT (1),
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_SupplierSchemes_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_SupplierSchemes] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_SupplierSchemes_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE NONCLUSTERED INDEX [IX_SupplierSchemes_CompanyId_SupplierLedgerId] ON [dbo].[SupplierSchemes] ([CompanyId], [SupplierLedgerId]);
END
");
                    // Created with three indexes. Number is unique per company and the index is
                    // not filtered, so a deleted job keeps its number. RepairBy defaults to 1 and
                    // Resolution to 0. HistoryJson is NOT NULL with no default, so every insert
                    // must supply it.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[ServiceJobs]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ServiceJobs] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [Number] nvarchar(20) NOT NULL,
        [JobDate] date NOT NULL,
        [Kind] int NOT NULL,
        [Status] int NOT NULL,
        [IsUrgent] bit NOT NULL CONSTRAINT [DF_ServiceJobs_IsUrgent] DEFAULT (0),
        [CustomerLedgerId] uniqueidentifier NULL,
        [CustomerName] nvarchar(120) NOT NULL,
        [CustomerPhone] nvarchar(20) NOT NULL,
        [CustomerAddress] nvarchar(1000) NULL,
        [StockItemId] uniqueidentifier NULL,
        [ItemName] nvarchar(120) NOT NULL,
        [Brand] nvarchar(120) NULL,
        [Model] nvarchar(120) NULL,
        [SerialNumber] nvarchar(120) NULL,
        [Accessories] nvarchar(1000) NULL,
        [ConditionAtIntake] nvarchar(1000) NULL,
        [SalesVoucherId] uniqueidentifier NULL,
        [BillNumber] nvarchar(120) NULL,
        [PurchaseDate] date NULL,
        [WarrantyMonths] int NOT NULL CONSTRAINT [DF_ServiceJobs_WarrantyMonths] DEFAULT (0),
        [Problem] nvarchar(1000) NOT NULL,
        [Diagnosis] nvarchar(1000) NULL,
        [AssignedTo] nvarchar(120) NULL,
        [PromisedDate] date NULL,
        [RepairBy] int NOT NULL CONSTRAINT [DF_ServiceJobs_RepairBy] DEFAULT (1),
        [SentTo] nvarchar(120) NULL,
        [SentToLedgerId] uniqueidentifier NULL,
        [ExternalReference] nvarchar(120) NULL,
        [SentOnDate] date NULL,
        [EstimateAmount] decimal(18,2) NOT NULL CONSTRAINT [DF_ServiceJobs_EstimateAmount] DEFAULT (0),
        [AdvanceAmount] decimal(18,2) NOT NULL CONSTRAINT [DF_ServiceJobs_AdvanceAmount] DEFAULT (0),
        [FinalCharges] decimal(18,2) NOT NULL CONSTRAINT [DF_ServiceJobs_FinalCharges] DEFAULT (0),
        [PaidOnDelivery] decimal(18,2) NOT NULL CONSTRAINT [DF_ServiceJobs_PaidOnDelivery] DEFAULT (0),
        [BillReference] nvarchar(120) NULL,
        [Resolution] int NOT NULL CONSTRAINT [DF_ServiceJobs_Resolution] DEFAULT (0),
        [DeliveredOnDate] date NULL,
        [DeliveryNote] nvarchar(1000) NULL,
        [HistoryJson] nvarchar(max) NOT NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_ServiceJobs_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_ServiceJobs] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_ServiceJobs_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE UNIQUE NONCLUSTERED INDEX [UX_ServiceJobs_CompanyId_Number] ON [dbo].[ServiceJobs] ([CompanyId], [Number]);
    CREATE NONCLUSTERED INDEX [IX_ServiceJobs_CompanyId_Status] ON [dbo].[ServiceJobs] ([CompanyId], [Status]);
    CREATE NONCLUSTERED INDEX [IX_ServiceJobs_CompanyId_CustomerPhone] ON [dbo].[ServiceJobs] ([CompanyId], [CustomerPhone]);
END
");
                    // Runs after the CREATE, so older ServiceJobs tables and ones just created
                    // both gain the voucher link columns. The two NOT NULL columns default to 0
                    // for existing jobs.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[ServiceJobs]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.ServiceJobs', N'AdvanceVoucherId') IS NULL ALTER TABLE [dbo].[ServiceJobs] ADD [AdvanceVoucherId] uniqueidentifier NULL;
    IF COL_LENGTH(N'dbo.ServiceJobs', N'AdvanceVoucherNumber') IS NULL ALTER TABLE [dbo].[ServiceJobs] ADD [AdvanceVoucherNumber] nvarchar(40) NULL;
    IF COL_LENGTH(N'dbo.ServiceJobs', N'BillVoucherId') IS NULL ALTER TABLE [dbo].[ServiceJobs] ADD [BillVoucherId] uniqueidentifier NULL;
    IF COL_LENGTH(N'dbo.ServiceJobs', N'BillVoucherNumber') IS NULL ALTER TABLE [dbo].[ServiceJobs] ADD [BillVoucherNumber] nvarchar(40) NULL;
    IF COL_LENGTH(N'dbo.ServiceJobs', N'ChargesGstPercent') IS NULL ALTER TABLE [dbo].[ServiceJobs] ADD [ChargesGstPercent] decimal(5,2) NOT NULL CONSTRAINT [DF_ServiceJobs_ChargesGstPercent] DEFAULT (0);
    IF COL_LENGTH(N'dbo.ServiceJobs', N'RefundVoucherId') IS NULL ALTER TABLE [dbo].[ServiceJobs] ADD [RefundVoucherId] uniqueidentifier NULL;
    IF COL_LENGTH(N'dbo.ServiceJobs', N'RefundVoucherNumber') IS NULL ALTER TABLE [dbo].[ServiceJobs] ADD [RefundVoucherNumber] nvarchar(40) NULL;
    IF COL_LENGTH(N'dbo.ServiceJobs', N'RefundAmount') IS NULL ALTER TABLE [dbo].[ServiceJobs] ADD [RefundAmount] decimal(18,2) NOT NULL CONSTRAINT [DF_ServiceJobs_RefundAmount] DEFAULT (0);
END
");
                    // Same nullable JSON pattern as EntryAlertsJson, so existing companies read
                    // NULL.
                    await db.Database.ExecuteSqlRawAsync(@"
IF COL_LENGTH(N'dbo.Companies', N'WhatsappDeliveryJson') IS NULL
    ALTER TABLE [dbo].[Companies] ADD [WhatsappDeliveryJson] nvarchar(max) NULL;
");

                    // The last seven steps come from the constants below and run in this written
                    // order inside the same strategy call, so a transient retry replays them too.
                    // This one adds three NOT NULL bit columns that default to 0, so no existing
                    // print template becomes a default for any of those document types.
                    await db.Database.ExecuteSqlRawAsync(PrintDefaultsSql);
                    // Adds the AuditLogs indexes only when that table exists. Each index is
                    // checked by name, so a rerun does not try to create it twice.
                    await db.Database.ExecuteSqlRawAsync(AuditLogCompanyIndexesSql);
                    // MobileDevices needs no other table, so this runs on any database that passed
                    // the emptiness check.
                    await db.Database.ExecuteSqlRawAsync(MobileDevicesSql);
                    // The column is nullable with no default, so existing companies read NULL.
                    await db.Database.ExecuteSqlRawAsync(CustomerSharingSql);
                    // Guarded on InvoicePrintTemplates existing, so databases without that table
                    // are unaffected. The new column is a nullable NVARCHAR(300).
                    await db.Database.ExecuteSqlRawAsync(PrintDocumentDefaultsSql);
                    // Creates DispatchLocations only when Companies exists, because that table
                    // declares a Companies foreign key. The ledger coordinate columns are added in
                    // the same batch.
                    await db.Database.ExecuteSqlRawAsync(DealerLocationsSql);
                    // Runs last. Once it finishes without error, control reaches the _healed
                    // assignment.
                    await db.Database.ExecuteSqlRawAsync(StockLevelsSql);
                });
                // Reached only when the whole lambda, including any retries, has completed. A
                // partial failure leaves _healed false, so the next call repeats the sequence.
                _healed = true;
                Console.WriteLine("[DbSchemaHealer] Database schema self-healing completed successfully.");
            }
            catch (Exception ex)
            {
                // Schema self-healing is best-effort - one statement failing must not block the app from starting.
                Console.WriteLine($"[DbSchemaHealer] Database schema self-healing warning: {ex.Message}");
            }
        }

        // A database counts as empty when it has neither a `Companies` table nor a migrations history table.
        // Any failure during the check is treated as "not empty", so healing still runs.
        private static async Task<bool> IsEmptyDatabaseAsync(ApplicationDbContext db)
        {
            try
            {
                // Uses the context's own connection, so the probe checks the same database the
                // heal will change.
                var conn = db.Database.GetDbConnection();
                // Records whether this method opened the connection. A connection that was already
                // open is left open afterwards, so its state is the same after the probe as
                // before.
                bool opened = conn.State != ConnectionState.Open;
                if (opened) await conn.OpenAsync();
                try
                {
                    // await using disposes the command when the block ends, before the finally
                    // closes the connection.
                    await using var cmd = conn.CreateCommand();
                    // Both OBJECT_ID tests must be NULL to get 1. A database with only
                    // __EFMigrationsHistory, or only Companies, returns 0 and counts as non-empty.
                    cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(N'[dbo].[Companies]', N'U') IS NULL AND OBJECT_ID(N'[dbo].[__EFMigrationsHistory]', N'U') IS NULL THEN 1 ELSE 0 END";
                    var r = await cmd.ExecuteScalarAsync();
                    // ExecuteScalarAsync returns the first column of the first row as an object,
                    // and Convert.ToInt32 turns the CASE result into 1 or 0.
                    return Convert.ToInt32(r) == 1;
                }
                finally { if (opened) await conn.CloseAsync(); }
            }
            catch { return false; }
        }

        // Migration 'AlternateUnitFactorIsAltPerBase' changed the column from base-per-alternate (e.g. pcs per box)
        // to alternate-per-base (box per pcs). Existing values must be inverted exactly ONCE: the flip is recorded
        // in SchemaHealFlags so later values are never flipped again.
        private static async Task EnsureAlternateUnitFactorMeaningAsync(ApplicationDbContext db)
        {
            // Success is recorded via a durable row in SchemaHealFlags rather than an in-process bool,
            // so the flip can never apply to the same database twice.
            try
            {
                // Has its own execution strategy call, separate from the main heal, so a failure
                // here is caught and logged without stopping the rest of HealSchemaAsync.
                var strategy = db.Database.CreateExecutionStrategy();
                await strategy.ExecuteAsync(async () =>
                {
                    // The flag table is created in its own batch before the transaction below, so
                    // it exists when the flag lookup runs. Its primary key on Name allows one row
                    // per flag.
                    await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[SchemaHealFlags]', N'U') IS NULL
    CREATE TABLE [dbo].[SchemaHealFlags] (
        [Name] NVARCHAR(100) NOT NULL CONSTRAINT [PK_SchemaHealFlags] PRIMARY KEY,
        [AppliedAtUtc] DATETIME2 NOT NULL CONSTRAINT [DF_SchemaHealFlags_AppliedAtUtc] DEFAULT (SYSUTCDATETIME())
    );
");
                    // XACT_ABORT ON makes any error roll back the whole transaction, so the type
                    // change, the inversion and the flag row commit together or not at all.
                    // UPDLOCK with HOLDLOCK keeps the flag lookup locked until COMMIT, so a second
                    // process starting at the same moment waits and then sees the flag. Widening
                    // to DECIMAL(18,10) first keeps the reciprocal's precision: a factor of 12
                    // becomes 0.0833333333. Zero, negative and NULL factors are skipped. The flag
                    // is written even when StockItems or the column is missing, so a column
                    // created later is never inverted.
                    await db.Database.ExecuteSqlRawAsync(@"
SET XACT_ABORT ON;
BEGIN TRAN;
IF NOT EXISTS (SELECT 1 FROM [dbo].[SchemaHealFlags] WITH (UPDLOCK, HOLDLOCK) WHERE [Name] = N'AlternateUnitFactorIsAltPerBase')
BEGIN
    IF OBJECT_ID(N'[dbo].[StockItems]', N'U') IS NOT NULL
       AND COL_LENGTH(N'dbo.StockItems', N'AlternateUnitConversionFactor') IS NOT NULL
    BEGIN
        ALTER TABLE [dbo].[StockItems] ALTER COLUMN [AlternateUnitConversionFactor] DECIMAL(18,10) NULL;
        EXEC sp_executesql N'UPDATE [dbo].[StockItems] SET [AlternateUnitConversionFactor] = 1.0 / [AlternateUnitConversionFactor] WHERE [AlternateUnitConversionFactor] > 0';
    END
    INSERT INTO [dbo].[SchemaHealFlags] ([Name]) VALUES (N'AlternateUnitFactorIsAltPerBase');
END
COMMIT;
");
                });
            }
            catch (Exception ex)
            {
                // If the flip aborts, the flag is never written, so this retries cleanly on the next start.
                Console.WriteLine($"[DbSchemaHealer] Alternate-unit factor conversion warning: {ex.Message}");
            }
        }
        /// <summary>Adds the company-level customer sharing settings column.</summary>
        public const string CustomerSharingSql = @"
IF COL_LENGTH(N'dbo.Companies', N'CustomerSharingJson') IS NULL
    ALTER TABLE [dbo].[Companies] ADD [CustomerSharingJson] nvarchar(max) NULL;
";

        /// <summary>Adds the column that assigns a print template as the default for specific document types.</summary>
        public const string PrintDocumentDefaultsSql = @"
IF OBJECT_ID(N'[dbo].[InvoicePrintTemplates]', N'U') IS NOT NULL AND COL_LENGTH(N'dbo.InvoicePrintTemplates', N'DefaultForDocuments') IS NULL
    ALTER TABLE [dbo].[InvoicePrintTemplates] ADD [DefaultForDocuments] nvarchar(300) NULL;
";

        /// <summary>
        /// Ledger coordinates use DECIMAL(9,6): six decimals of a degree is roughly 0.1 metre, and
        /// nine digits leave three before the point, enough for longitudes up to 180.
        /// DispatchLocations is created only when Companies exists. Its unique name index is
        /// filtered to IsDeleted = 0, so a deleted location frees its name for reuse within the
        /// same company.
        /// </summary>
        public const string DealerLocationsSql = @"
IF OBJECT_ID(N'[dbo].[Ledgers]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.Ledgers', N'Latitude') IS NULL ALTER TABLE [dbo].[Ledgers] ADD [Latitude] decimal(9,6) NULL;
    IF COL_LENGTH(N'dbo.Ledgers', N'Longitude') IS NULL ALTER TABLE [dbo].[Ledgers] ADD [Longitude] decimal(9,6) NULL;
    IF COL_LENGTH(N'dbo.Ledgers', N'GpsAccuracyMetres') IS NULL ALTER TABLE [dbo].[Ledgers] ADD [GpsAccuracyMetres] int NULL;
    IF COL_LENGTH(N'dbo.Ledgers', N'GpsUpdatedAtUtc') IS NULL ALTER TABLE [dbo].[Ledgers] ADD [GpsUpdatedAtUtc] datetimeoffset NULL;
    IF COL_LENGTH(N'dbo.Ledgers', N'GpsUpdatedBy') IS NULL ALTER TABLE [dbo].[Ledgers] ADD [GpsUpdatedBy] nvarchar(150) NULL;
END
IF OBJECT_ID(N'[dbo].[DispatchLocations]', N'U') IS NULL AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[DispatchLocations] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [Name] NVARCHAR(100) NOT NULL,
        [Kind] NVARCHAR(30) NOT NULL CONSTRAINT [DF_DispatchLocations_Kind] DEFAULT (N'Depot'),
        [Address] NVARCHAR(300) NULL,
        [Latitude] DECIMAL(9,6) NULL,
        [Longitude] DECIMAL(9,6) NULL,
        [RouteId] UNIQUEIDENTIFIER NULL,
        [Remarks] NVARCHAR(500) NULL,
        [IsActive] BIT NOT NULL CONSTRAINT [DF_DispatchLocations_IsActive] DEFAULT (1),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_DispatchLocations_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_DispatchLocations_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_DispatchLocations] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_DispatchLocations_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
IF OBJECT_ID(N'[dbo].[DispatchLocations]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_DispatchLocations_CompanyId_Name' AND object_id = OBJECT_ID(N'[dbo].[DispatchLocations]'))
    EXEC sp_executesql N'CREATE UNIQUE NONCLUSTERED INDEX [UX_DispatchLocations_CompanyId_Name] ON [dbo].[DispatchLocations] ([CompanyId], [Name]) WHERE [IsDeleted] = 0';
";

        /// <summary>
        /// Both columns are NOT NULL with DEFAULT 0, so every existing item starts with a minimum
        /// stock and reorder quantity of 0. DECIMAL(18,3) allows fractional quantities to three
        /// places, e.g. 2.500.
        /// </summary>
        public const string StockLevelsSql = @"
IF OBJECT_ID(N'[dbo].[StockItems]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.StockItems', N'MinimumStock') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [MinimumStock] decimal(18,3) NOT NULL CONSTRAINT [DF_StockItems_MinimumStock] DEFAULT 0;
    IF COL_LENGTH(N'dbo.StockItems', N'ReorderQuantity') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [ReorderQuantity] decimal(18,3) NOT NULL CONSTRAINT [DF_StockItems_ReorderQuantity] DEFAULT 0;
END
";

        /// <summary>
        /// Has no foreign keys and no company column. The index check sits outside the CREATE
        /// block, so it also covers a table that already existed. The unique DeviceKey index allows
        /// one row per key, and LastUserName and RemovedBy default to empty strings rather than
        /// NULL.
        /// </summary>
        public const string MobileDevicesSql = @"
IF OBJECT_ID(N'[dbo].[MobileDevices]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[MobileDevices] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_MobileDevices] PRIMARY KEY,
        [DeviceKey] nvarchar(64) NOT NULL,
        [Name] nvarchar(120) NOT NULL,
        [LastUserId] uniqueidentifier NULL,
        [LastUserName] nvarchar(150) NOT NULL CONSTRAINT [DF_MobileDevices_LastUserName] DEFAULT (N''),
        [FirstSeenUtc] datetimeoffset NOT NULL,
        [LastSeenUtc] datetimeoffset NOT NULL,
        [RemovedAtUtc] datetimeoffset NULL,
        [RemovedBy] nvarchar(150) NOT NULL CONSTRAINT [DF_MobileDevices_RemovedBy] DEFAULT (N'')
    );
END
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_MobileDevices_DeviceKey' AND object_id = OBJECT_ID(N'[dbo].[MobileDevices]'))
    CREATE UNIQUE INDEX [IX_MobileDevices_DeviceKey] ON [dbo].[MobileDevices] ([DeviceKey]);
";

        /// <summary>
        /// A plain CREATE INDEX builds a non-clustered index in SQL Server. Both indexes lead with
        /// CompanyId, one paired with EntityName and one with OccurredAtUtc, which suits looking up
        /// a company's entries by entity or by time.
        /// </summary>
        public const string AuditLogCompanyIndexesSql = @"
IF OBJECT_ID(N'[dbo].[AuditLogs]', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_AuditLogs_CompanyId_EntityName' AND object_id = OBJECT_ID(N'[dbo].[AuditLogs]'))
        CREATE INDEX [IX_AuditLogs_CompanyId_EntityName] ON [dbo].[AuditLogs] ([CompanyId], [EntityName]);
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_AuditLogs_CompanyId_OccurredAtUtc' AND object_id = OBJECT_ID(N'[dbo].[AuditLogs]'))
        CREATE INDEX [IX_AuditLogs_CompanyId_OccurredAtUtc] ON [dbo].[AuditLogs] ([CompanyId], [OccurredAtUtc]);
END
";

        /// <summary>Adds the per-document-type default columns on the print templates table
        /// (`IsDefaultForReceipt`/`IsDefaultForPayment`/`IsDefaultForOther`).</summary>
        public const string PrintDefaultsSql = @"
IF OBJECT_ID(N'[dbo].[InvoicePrintTemplates]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.InvoicePrintTemplates', N'IsDefaultForReceipt') IS NULL
        ALTER TABLE [dbo].[InvoicePrintTemplates] ADD [IsDefaultForReceipt] bit NOT NULL CONSTRAINT [DF_InvoicePrintTemplates_IsDefaultForReceipt] DEFAULT (0);
    IF COL_LENGTH(N'dbo.InvoicePrintTemplates', N'IsDefaultForPayment') IS NULL
        ALTER TABLE [dbo].[InvoicePrintTemplates] ADD [IsDefaultForPayment] bit NOT NULL CONSTRAINT [DF_InvoicePrintTemplates_IsDefaultForPayment] DEFAULT (0);
    IF COL_LENGTH(N'dbo.InvoicePrintTemplates', N'IsDefaultForOther') IS NULL
        ALTER TABLE [dbo].[InvoicePrintTemplates] ADD [IsDefaultForOther] bit NOT NULL CONSTRAINT [DF_InvoicePrintTemplates_IsDefaultForOther] DEFAULT (0);
END
";
    }
}

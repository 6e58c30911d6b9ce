/*
 * Creates three tables for sales-order checkouts, order payments and imported bank statement
 * lines, then adds their indexes, all through raw T-SQL batches run in order. Each table batch
 * runs only when its table is absent and every table it references exists. The last batch adds
 * indexes only to tables that exist, and only under names not already listed in sys.indexes. If
 * Companies, Vouchers or Ledgers is missing, the migration still completes but leaves the
 * dependent tables uncreated. All three tables share the same audit and soft-delete columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to ApplicationDbContext. EF orders migrations
    /// by the Migration id and stores it in its history table, so renaming the id makes EF treat
    /// this as a new, unapplied migration.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261028090000_AddOrderPaymentsAndBankReconciliation")]
    public class AddOrderPaymentsAndBankReconciliation : Migration
    {
        /// <summary>
        /// OrderCheckouts holds at most one row per sales-order voucher, enforced by the unique
        /// index in the final batch. Offer and points discounts default to 0 and Source defaults to
        /// 'Portal'. LedgerId here is nullable and has no foreign key, unlike
        /// OrderPayments.LedgerId.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Idempotent — guarded by OBJECT_ID checks.
            migrationBuilder.Sql(@"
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

            // OrderPayments also requires Ledgers because LedgerId is a required foreign key.
            // ReceiptVoucherId and ContraVoucherId are optional links back to Vouchers, while
            // ClearingLedgerId and BankStatementLineId have no foreign key, so the database does
            // not check them. Method, Status and ReconStatus are stored as integers; ReconStatus
            // starts at 0 and RecordedBy at 'Dealer' when an insert omits them. Several payments
            // may point to one sales-order voucher, since that index is not unique.
            migrationBuilder.Sql(@"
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

            // BankStatementLines depends only on Companies. Credit is required and Balance
            // optional, and Status defaults to 1 rather than 0. FileName and Description default
            // to empty strings, so an insert may omit them. MatchedOrderPaymentId pairs with
            // OrderPayments.BankStatementLineId, but neither side has a foreign key, so nothing in
            // the schema keeps the two in step.
            migrationBuilder.Sql(@"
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

            // Each block re-checks that its table exists, because a table batch above may have
            // been skipped. The unique indexes on OrderCheckouts.SalesOrderVoucherId and on
            // BankStatementLines (CompanyId, LineHash) have no IsDeleted filter, so soft-deleted
            // rows still count. A second checkout for the same voucher, or a line whose hash that
            // company already stored, fails with a duplicate key error. For example, two companies
            // may each store the same LineHash, but one company may not store it twice. Existing
            // indexes are matched by name only, never by their columns.
            migrationBuilder.Sql(@"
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
        }

        /// <summary>
        /// Down issues no statements, so rolling back past this migration leaves these tables and
        /// indexes in the database.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

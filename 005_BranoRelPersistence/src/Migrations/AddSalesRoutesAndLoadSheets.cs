/*
 * Creates sales routes, load sheets and the link table from load sheets to vouchers, and adds a
 * nullable RouteId to Ledgers. All of this runs in one batch in which every create or alter first
 * checks that its target is absent. Routes and load sheets are created only when Companies exists,
 * because both reference it by foreign key. The link table is created only when LoadSheets exists.
 * Existing ledger rows get a null RouteId.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// Sales Routes (master, referenced from the ledger by RouteId) and Load Sheets
    /// (dispatch of bills to delivery staff, bills linked by VoucherId). Idempotent.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261117120000_AddSalesRoutesAndLoadSheets")]
    public class AddSalesRoutesAndLoadSheets : Migration
    {
        /// <summary>
        /// Each route, ledger and load sheet index has its own name check against sys.indexes, so a
        /// rerun adds any such index missing from an existing table. The link table's two indexes
        /// are created only together with that table. Hard-deleting a LoadSheets row removes its
        /// LoadSheetVouchers rows through ON DELETE CASCADE, while setting IsDeleted leaves them.
        /// VoucherId carries no foreign key here.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Several indexes go through sp_executesql, so each statement is compiled only when
            // reached. The ledger index, for example, names RouteId, which an ALTER earlier in
            // this same batch adds. The unique route-name and sheet-number indexes filter on
            // IsDeleted = 0: a soft-deleted route named North does not block a new active North,
            // but two active rows with the same company and name fail. The ledger index skips rows
            // with a null RouteId. Load sheet Status starts at 1. Quantity and weight totals keep
            // three decimals and the amount keeps two.
            migrationBuilder.Sql(@"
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
", suppressTransaction: false);
        }

        /// <summary>
        /// Rollback runs no SQL, so the tables, the RouteId column and their data remain.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}

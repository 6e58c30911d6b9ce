/*
 * Adds cashier shift and day-close support: six settings columns on Companies, a shift link and
 * cashier name on Vouchers, and the CashierShifts and CashDayCloses tables. Up is one SQL script
 * in which every step checks the catalog before acting, so an earlier run that was only partly
 * applied is completed instead of failing on objects that already exist. Down removes the same
 * objects, the tables first and then the added columns and index. Amounts are decimal(18,2) and
 * denomination counts are int, the same layout CashDenominations uses.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to ApplicationDbContext. EF Core applies
    /// migrations in ascending id order, so by its Migration id this runs after
    /// AddCashDenominations and before AddGpPlHeadConfiguration.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261007130000_AddCashierShiftsAndDayClose")]
    public class AddCashierShiftsAndDayClose : Migration
    {
        /// <summary>
        /// Each Companies column is added only when COL_LENGTH returns NULL, meaning the column is
        /// absent. The columns are NOT NULL with named defaults, so SQL Server fills existing
        /// company rows with the default as each column is added. RequireOpeningFloat becomes 1 and
        /// the other five become 0, so EnableCashierShiftAndDayClose starts off for every company
        /// that already exists. DefaultOpeningFloat and MaxAllowedCashDifference start at 0.00.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Vouchers columns are nullable, so existing vouchers get NULL and belong to no
            // shift. No foreign key is added from CashierShiftId to CashierShifts, which lets its
            // index be built before that table exists. Each table's indexes sit inside its BEGIN
            // block, so a table that already exists is not given indexes it lacks. Both tables
            // reference Companies with ON DELETE NO ACTION, so deleting a company that still has
            // shifts or day closes is rejected. Neither table has a unique key other than Id, so
            // one company and date may have several rows. Status defaults to 1, and OpenedAtUtc
            // and ClosedAtUtc must be supplied.
            migrationBuilder.Sql("""
                -- 1. Add supermarket multi-cashier configuration columns to Companies
                IF COL_LENGTH(N'dbo.Companies', N'EnableCashierShiftAndDayClose') IS NULL
                    ALTER TABLE [dbo].[Companies] ADD [EnableCashierShiftAndDayClose] bit NOT NULL CONSTRAINT [DF_Companies_EnableCashierShiftAndDayClose] DEFAULT 0;

                IF COL_LENGTH(N'dbo.Companies', N'RequireOpeningFloat') IS NULL
                    ALTER TABLE [dbo].[Companies] ADD [RequireOpeningFloat] bit NOT NULL CONSTRAINT [DF_Companies_RequireOpeningFloat] DEFAULT 1;

                IF COL_LENGTH(N'dbo.Companies', N'RequireBlindCountOnShiftClose') IS NULL
                    ALTER TABLE [dbo].[Companies] ADD [RequireBlindCountOnShiftClose] bit NOT NULL CONSTRAINT [DF_Companies_RequireBlindCountOnShiftClose] DEFAULT 0;

                IF COL_LENGTH(N'dbo.Companies', N'AllowBillingOnlyInOpenShift') IS NULL
                    ALTER TABLE [dbo].[Companies] ADD [AllowBillingOnlyInOpenShift] bit NOT NULL CONSTRAINT [DF_Companies_AllowBillingOnlyInOpenShift] DEFAULT 0;

                IF COL_LENGTH(N'dbo.Companies', N'DefaultOpeningFloat') IS NULL
                    ALTER TABLE [dbo].[Companies] ADD [DefaultOpeningFloat] decimal(18,2) NOT NULL CONSTRAINT [DF_Companies_DefaultOpeningFloat] DEFAULT 0;

                IF COL_LENGTH(N'dbo.Companies', N'MaxAllowedCashDifference') IS NULL
                    ALTER TABLE [dbo].[Companies] ADD [MaxAllowedCashDifference] decimal(18,2) NOT NULL CONSTRAINT [DF_Companies_MaxAllowedCashDifference] DEFAULT 0;

                -- 2. Add CashierShiftId and CashierName to Vouchers
                IF COL_LENGTH(N'dbo.Vouchers', N'CashierShiftId') IS NULL
                    ALTER TABLE [dbo].[Vouchers] ADD [CashierShiftId] uniqueidentifier NULL;

                IF COL_LENGTH(N'dbo.Vouchers', N'CashierName') IS NULL
                    ALTER TABLE [dbo].[Vouchers] ADD [CashierName] nvarchar(100) NULL;

                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Vouchers_CashierShiftId' AND object_id = OBJECT_ID(N'dbo.Vouchers'))
                    CREATE NONCLUSTERED INDEX [IX_Vouchers_CashierShiftId] ON [dbo].[Vouchers] ([CashierShiftId]);

                -- 3. Create CashierShifts table
                IF OBJECT_ID(N'dbo.CashierShifts', N'U') IS NULL
                BEGIN
                    CREATE TABLE [dbo].[CashierShifts] (
                        [Id] uniqueidentifier NOT NULL PRIMARY KEY,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [Date] date NOT NULL,
                        [ShiftNumber] nvarchar(50) NOT NULL,
                        [ShiftName] nvarchar(100) NOT NULL,
                        [CounterNumber] nvarchar(50) NOT NULL,
                        [CashierId] nvarchar(100) NULL,
                        [CashierName] nvarchar(150) NOT NULL,
                        [Status] int NOT NULL DEFAULT 1,
                        [OpenedAtUtc] datetimeoffset NOT NULL,
                        [ClosedAtUtc] datetimeoffset NULL,
                        [OpeningFloat] decimal(18,2) NOT NULL DEFAULT 0,
                        [CashSales] decimal(18,2) NOT NULL DEFAULT 0,
                        [CardSales] decimal(18,2) NOT NULL DEFAULT 0,
                        [UpiSales] decimal(18,2) NOT NULL DEFAULT 0,
                        [OtherSales] decimal(18,2) NOT NULL DEFAULT 0,
                        [TotalSales] decimal(18,2) NOT NULL DEFAULT 0,
                        [CashRefunds] decimal(18,2) NOT NULL DEFAULT 0,
                        [CashPaidIn] decimal(18,2) NOT NULL DEFAULT 0,
                        [CashPaidOut] decimal(18,2) NOT NULL DEFAULT 0,
                        [ExpectedCash] decimal(18,2) NOT NULL DEFAULT 0,
                        [ActualCash] decimal(18,2) NOT NULL DEFAULT 0,
                        [Difference] decimal(18,2) NOT NULL DEFAULT 0,
                        [BillCount] int NOT NULL DEFAULT 0,
                        [Notes2000] int NOT NULL DEFAULT 0,
                        [Notes500] int NOT NULL DEFAULT 0,
                        [Notes200] int NOT NULL DEFAULT 0,
                        [Notes100] int NOT NULL DEFAULT 0,
                        [Notes50] int NOT NULL DEFAULT 0,
                        [Notes20] int NOT NULL DEFAULT 0,
                        [Notes10] int NOT NULL DEFAULT 0,
                        [Notes5] int NOT NULL DEFAULT 0,
                        [Coins2] int NOT NULL DEFAULT 0,
                        [Coins1] int NOT NULL DEFAULT 0,
                        [SupervisorName] nvarchar(150) NULL,
                        [ClosingRemarks] nvarchar(500) NULL,
                        [CreatedAtUtc] datetimeoffset NOT NULL DEFAULT SYSUTCDATETIME(),
                        [LastModifiedAtUtc] datetimeoffset NULL,
                        [CreatedByUserId] uniqueidentifier NULL,
                        [LastModifiedByUserId] uniqueidentifier NULL,
                        [IsDeleted] bit NOT NULL DEFAULT 0,
                        [DeletedAtUtc] datetimeoffset NULL,
                        [DeletedByUserId] uniqueidentifier NULL,
                        CONSTRAINT [FK_CashierShifts_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]) ON DELETE NO ACTION
                    );

                    CREATE NONCLUSTERED INDEX [IX_CashierShifts_CompanyId_Date] ON [dbo].[CashierShifts] ([CompanyId], [Date]);
                    CREATE NONCLUSTERED INDEX [IX_CashierShifts_CompanyId_Status] ON [dbo].[CashierShifts] ([CompanyId], [Status]);
                    CREATE NONCLUSTERED INDEX [IX_CashierShifts_CompanyId_CounterNumber] ON [dbo].[CashierShifts] ([CompanyId], [CounterNumber]);
                END

                -- 4. Create CashDayCloses table
                IF OBJECT_ID(N'dbo.CashDayCloses', N'U') IS NULL
                BEGIN
                    CREATE TABLE [dbo].[CashDayCloses] (
                        [Id] uniqueidentifier NOT NULL PRIMARY KEY,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [Date] date NOT NULL,
                        [DayCloseNumber] nvarchar(50) NOT NULL,
                        [ClosedAtUtc] datetimeoffset NOT NULL,
                        [ClosedBy] nvarchar(150) NOT NULL,
                        [Status] int NOT NULL DEFAULT 1,
                        [TotalShiftsCount] int NOT NULL DEFAULT 0,
                        [TotalBillsCount] int NOT NULL DEFAULT 0,
                        [TotalOpeningFloat] decimal(18,2) NOT NULL DEFAULT 0,
                        [TotalCashSales] decimal(18,2) NOT NULL DEFAULT 0,
                        [TotalCardSales] decimal(18,2) NOT NULL DEFAULT 0,
                        [TotalUpiSales] decimal(18,2) NOT NULL DEFAULT 0,
                        [TotalOtherSales] decimal(18,2) NOT NULL DEFAULT 0,
                        [TotalSales] decimal(18,2) NOT NULL DEFAULT 0,
                        [TotalCashRefunds] decimal(18,2) NOT NULL DEFAULT 0,
                        [TotalCashPaidIn] decimal(18,2) NOT NULL DEFAULT 0,
                        [TotalCashPaidOut] decimal(18,2) NOT NULL DEFAULT 0,
                        [TotalExpectedCash] decimal(18,2) NOT NULL DEFAULT 0,
                        [TotalActualCash] decimal(18,2) NOT NULL DEFAULT 0,
                        [TotalDifference] decimal(18,2) NOT NULL DEFAULT 0,
                        [CashHandoverOrBankDeposit] decimal(18,2) NOT NULL DEFAULT 0,
                        [ClosingCashCarriedForward] decimal(18,2) NOT NULL DEFAULT 0,
                        [Remarks] nvarchar(500) NULL,
                        [CreatedAtUtc] datetimeoffset NOT NULL DEFAULT SYSUTCDATETIME(),
                        [LastModifiedAtUtc] datetimeoffset NULL,
                        [CreatedByUserId] uniqueidentifier NULL,
                        [LastModifiedByUserId] uniqueidentifier NULL,
                        [IsDeleted] bit NOT NULL DEFAULT 0,
                        [DeletedAtUtc] datetimeoffset NULL,
                        [DeletedByUserId] uniqueidentifier NULL,
                        CONSTRAINT [FK_CashDayCloses_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]) ON DELETE NO ACTION
                    );

                    CREATE NONCLUSTERED INDEX [IX_CashDayCloses_CompanyId_Date] ON [dbo].[CashDayCloses] ([CompanyId], [Date]);
                END
                """);
        }

        /// <summary>
        /// Dropping the two tables discards all shift and day-close rows, and dropping the Vouchers
        /// columns discards every voucher's shift link and cashier name. CashDayCloses and
        /// CashierShifts do not reference each other, so the order in which they are dropped is
        /// free.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IX_Vouchers_CashierShiftId is dropped before the CashierShiftId column because SQL
            // Server will not drop a column that an index still uses. Every statement repeats its
            // own existence check, so objects that are already gone are skipped. The Companies
            // columns are removed in the reverse of the order in which Up added them.
            migrationBuilder.Sql("""
                IF OBJECT_ID(N'dbo.CashDayCloses', N'U') IS NOT NULL
                    DROP TABLE [dbo].[CashDayCloses];

                IF OBJECT_ID(N'dbo.CashierShifts', N'U') IS NOT NULL
                    DROP TABLE [dbo].[CashierShifts];

                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Vouchers_CashierShiftId' AND object_id = OBJECT_ID(N'dbo.Vouchers'))
                    DROP INDEX [IX_Vouchers_CashierShiftId] ON [dbo].[Vouchers];

                IF COL_LENGTH(N'dbo.Vouchers', N'CashierName') IS NOT NULL
                    ALTER TABLE [dbo].[Vouchers] DROP COLUMN [CashierName];

                IF COL_LENGTH(N'dbo.Vouchers', N'CashierShiftId') IS NOT NULL
                    ALTER TABLE [dbo].[Vouchers] DROP COLUMN [CashierShiftId];

                IF COL_LENGTH(N'dbo.Companies', N'MaxAllowedCashDifference') IS NOT NULL
                    ALTER TABLE [dbo].[Companies] DROP COLUMN [MaxAllowedCashDifference];

                IF COL_LENGTH(N'dbo.Companies', N'DefaultOpeningFloat') IS NOT NULL
                    ALTER TABLE [dbo].[Companies] DROP COLUMN [DefaultOpeningFloat];

                IF COL_LENGTH(N'dbo.Companies', N'AllowBillingOnlyInOpenShift') IS NOT NULL
                    ALTER TABLE [dbo].[Companies] DROP COLUMN [AllowBillingOnlyInOpenShift];

                IF COL_LENGTH(N'dbo.Companies', N'RequireBlindCountOnShiftClose') IS NOT NULL
                    ALTER TABLE [dbo].[Companies] DROP COLUMN [RequireBlindCountOnShiftClose];

                IF COL_LENGTH(N'dbo.Companies', N'RequireOpeningFloat') IS NOT NULL
                    ALTER TABLE [dbo].[Companies] DROP COLUMN [RequireOpeningFloat];

                IF COL_LENGTH(N'dbo.Companies', N'EnableCashierShiftAndDayClose') IS NOT NULL
                    ALTER TABLE [dbo].[Companies] DROP COLUMN [EnableCashierShiftAndDayClose];
                """);
        }
    }
}

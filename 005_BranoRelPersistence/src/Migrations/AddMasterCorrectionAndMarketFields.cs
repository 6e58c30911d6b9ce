/*
 * Adds a StockCategories table and a set of nullable descriptive columns to StockItems and
 * Ledgers, all in one SQL batch. Each step checks sys.tables or sys.columns first, so the script
 * can run again, or on a partly updated database, and add only what is missing. Order inside the
 * batch matters: StockCategories must exist before the StockCategoryId foreign key on StockItems
 * can reference it. Down leaves the schema untouched, so rolling this migration back keeps the new
 * table and all added columns.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260916120000_AddMasterCorrectionAndMarketFields")]
    public class AddMasterCorrectionAndMarketFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // StockCategories references itself through ParentCategoryId, so categories can nest.
            // Its Companies foreign key has no ON DELETE clause, so SQL Server rejects deleting a
            // company that still has categories. The unique (CompanyId, Name) index rejects a
            // duplicate name within one company. Moq, Country and CrmStatus are added as nullable
            // columns with named defaults, and SQL Server leaves existing rows NULL in that case;
            // the default fills only later inserts that omit the column. The StockCategoryId
            // foreign key is created inside the column's own check, so it is skipped whenever that
            // column already exists.
            migrationBuilder.Sql(
                """
                -- 1. Create StockCategories Table
                IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = N'StockCategories')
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
                        CONSTRAINT [FK_StockCategories_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]),
                        CONSTRAINT [FK_StockCategories_StockCategories_ParentCategoryId] FOREIGN KEY ([ParentCategoryId]) REFERENCES [dbo].[StockCategories] ([Id])
                    );
                    CREATE UNIQUE NONCLUSTERED INDEX [IX_StockCategories_CompanyId_Name] ON [dbo].[StockCategories] ([CompanyId], [Name]);
                    CREATE NONCLUSTERED INDEX [IX_StockCategories_ParentCategoryId] ON [dbo].[StockCategories] ([ParentCategoryId]);
                END

                -- 2. Add MarketConnect Extended Columns to StockItems
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[StockItems]') AND name = N'UanCode')
                BEGIN
                    ALTER TABLE [dbo].[StockItems] ADD [UanCode] NVARCHAR(50) NULL;
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[StockItems]') AND name = N'ProductType')
                BEGIN
                    ALTER TABLE [dbo].[StockItems] ADD [ProductType] NVARCHAR(100) NULL;
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[StockItems]') AND name = N'Category')
                BEGIN
                    ALTER TABLE [dbo].[StockItems] ADD [Category] NVARCHAR(100) NULL;
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[StockItems]') AND name = N'StockCategoryId')
                BEGIN
                    ALTER TABLE [dbo].[StockItems] ADD [StockCategoryId] UNIQUEIDENTIFIER NULL;
                    ALTER TABLE [dbo].[StockItems] ADD CONSTRAINT [FK_StockItems_StockCategories_StockCategoryId] 
                        FOREIGN KEY ([StockCategoryId]) REFERENCES [dbo].[StockCategories] ([Id]);
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[StockItems]') AND name = N'Moq')
                BEGIN
                    ALTER TABLE [dbo].[StockItems] ADD [Moq] DECIMAL(18,2) NULL CONSTRAINT [DF_StockItems_Moq] DEFAULT (1);
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[StockItems]') AND name = N'Material')
                BEGIN
                    ALTER TABLE [dbo].[StockItems] ADD [Material] NVARCHAR(100) NULL;
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[StockItems]') AND name = N'NetWeight')
                BEGIN
                    ALTER TABLE [dbo].[StockItems] ADD [NetWeight] DECIMAL(18,3) NULL;
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[StockItems]') AND name = N'GrossWeight')
                BEGIN
                    ALTER TABLE [dbo].[StockItems] ADD [GrossWeight] DECIMAL(18,3) NULL;
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[StockItems]') AND name = N'LeadTime')
                BEGIN
                    ALTER TABLE [dbo].[StockItems] ADD [LeadTime] NVARCHAR(50) NULL;
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[StockItems]') AND name = N'Description')
                BEGIN
                    ALTER TABLE [dbo].[StockItems] ADD [Description] NVARCHAR(MAX) NULL;
                END

                -- 3. Add MarketConnect Extended Columns to Ledgers
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[Ledgers]') AND name = N'ContactPerson')
                BEGIN
                    ALTER TABLE [dbo].[Ledgers] ADD [ContactPerson] NVARCHAR(200) NULL;
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[Ledgers]') AND name = N'Country')
                BEGIN
                    ALTER TABLE [dbo].[Ledgers] ADD [Country] NVARCHAR(100) NULL CONSTRAINT [DF_Ledgers_Country] DEFAULT ('India');
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[Ledgers]') AND name = N'Website')
                BEGIN
                    ALTER TABLE [dbo].[Ledgers] ADD [Website] NVARCHAR(255) NULL;
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[Ledgers]') AND name = N'Industry')
                BEGIN
                    ALTER TABLE [dbo].[Ledgers] ADD [Industry] NVARCHAR(100) NULL;
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[Ledgers]') AND name = N'CrmStatus')
                BEGIN
                    ALTER TABLE [dbo].[Ledgers] ADD [CrmStatus] NVARCHAR(50) NULL CONSTRAINT [DF_Ledgers_CrmStatus] DEFAULT ('Active');
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[Ledgers]') AND name = N'CustomerSubgroup')
                BEGIN
                    ALTER TABLE [dbo].[Ledgers] ADD [CustomerSubgroup] NVARCHAR(100) NULL;
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[Ledgers]') AND name = N'AssignedExecutive')
                BEGIN
                    ALTER TABLE [dbo].[Ledgers] ADD [AssignedExecutive] NVARCHAR(200) NULL;
                END

                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[Ledgers]') AND name = N'AssignedExecutiveId')
                BEGIN
                    ALTER TABLE [dbo].[Ledgers] ADD [AssignedExecutiveId] UNIQUEIDENTIFIER NULL;
                END
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // For incremental scripts, we don't drop columns to prevent accidental data loss
        }
    }
}

/*
 * Creates the per-company barcode schema in three tables: one settings row per company, a counter
 * per company and scope key in BarcodeSequences, and a log of issued codes in IssuedBarcodes. Each
 * table references Companies, so that table must already exist. Each statement first checks the
 * catalog and skips objects that already exist, so the migration can run again without failing.
 * Tables are created before their indexes because each index check looks up the table with
 * OBJECT_ID.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Diagnostics;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261015100000_AddBarcodeGeneration")]
    public partial class AddBarcodeGeneration : Migration
    {
        /// <summary>
        /// The existence checks only test names. A table that already exists with other columns is
        /// left as it is.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All settings columns are NOT NULL, so every inserted row has to supply Symbology,
            // Strategy, both prefixes and the AutoGenerateOnCreate flag.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[BarcodeGenerationSettings]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BarcodeGenerationSettings] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [Symbology] nvarchar(20) NOT NULL,
        [Strategy] nvarchar(30) NOT NULL,
        [Prefix] nvarchar(20) NOT NULL,
        [Code128Prefix] nvarchar(20) NOT NULL,
        [AutoGenerateOnCreate] bit NOT NULL,
        CONSTRAINT [PK_BarcodeGenerationSettings] PRIMARY KEY ([Id]),
        CONSTRAINT [FK_BarcodeGenerationSettings_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
", suppressTransaction: false);

            // The index is unique, so a company can have at most one settings row. The check
            // matches on both name and object_id, so an index with this name on another table does
            // not stop it being created.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_BarcodeGenerationSettings_CompanyId' AND object_id = OBJECT_ID(N'[dbo].[BarcodeGenerationSettings]'))
    CREATE UNIQUE INDEX [IX_BarcodeGenerationSettings_CompanyId] ON [dbo].[BarcodeGenerationSettings] ([CompanyId]);
", suppressTransaction: false);

            // LastValue is a bigint, and this schema alone does not say how it is read or
            // advanced.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[BarcodeSequences]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BarcodeSequences] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [ScopeKey] nvarchar(100) NOT NULL,
        [LastValue] bigint NOT NULL,
        CONSTRAINT [PK_BarcodeSequences] PRIMARY KEY ([Id]),
        CONSTRAINT [FK_BarcodeSequences_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
", suppressTransaction: false);

            // The unique pair (CompanyId, ScopeKey) allows one counter per scope per company. Two
            // companies can each have a counter for the same scope key.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_BarcodeSequences_CompanyId_ScopeKey' AND object_id = OBJECT_ID(N'[dbo].[BarcodeSequences]'))
    CREATE UNIQUE INDEX [IX_BarcodeSequences_CompanyId_ScopeKey] ON [dbo].[BarcodeSequences] ([CompanyId], [ScopeKey]);
", suppressTransaction: false);

            // StockItemId and ScopeKey are nullable, so a code can be recorded without a stock
            // item or scope.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[IssuedBarcodes]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[IssuedBarcodes] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [Code] nvarchar(50) NOT NULL,
        [StockItemId] uniqueidentifier NULL,
        [ScopeKey] nvarchar(100) NULL,
        [IssuedAtUtc] datetimeoffset NOT NULL,
        CONSTRAINT [PK_IssuedBarcodes] PRIMARY KEY ([Id]),
        CONSTRAINT [FK_IssuedBarcodes_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
", suppressTransaction: false);

            // Codes must be unique within a company. The same code may appear under two different
            // companies.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_IssuedBarcodes_CompanyId_Code' AND object_id = OBJECT_ID(N'[dbo].[IssuedBarcodes]'))
    CREATE UNIQUE INDEX [IX_IssuedBarcodes_CompanyId_Code] ON [dbo].[IssuedBarcodes] ([CompanyId], [Code]);
", suppressTransaction: false);

            // This index is not unique, so a stock item can have several issued codes.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_IssuedBarcodes_CompanyId_StockItemId' AND object_id = OBJECT_ID(N'[dbo].[IssuedBarcodes]'))
    CREATE INDEX [IX_IssuedBarcodes_CompanyId_StockItemId] ON [dbo].[IssuedBarcodes] ([CompanyId], [StockItemId]);
", suppressTransaction: false);
        }

        /// <summary>
        /// Down is empty, so reverting this migration leaves the tables and indexes in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}

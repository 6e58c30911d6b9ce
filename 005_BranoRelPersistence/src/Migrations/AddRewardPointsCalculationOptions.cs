/*
 * Extends RewardPointsSettings with three columns and creates RewardPointsPriceListRates, which
 * holds one points-per-rupee figure per price list within a company. Each column and the table are
 * added only when absent, so a partly applied earlier run is completed rather than failing.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260928093000_AddRewardPointsCalculationOptions")]
    /// <inheritdoc />
    public partial class AddRewardPointsCalculationOptions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The two NOT NULL columns get named defaults, so every existing settings row receives
            // CalculationBasis 1 and PointsPerRupeeOfGrossProfit 0.02, stored with four decimal
            // places as 0.0200. EligibleStockGroupId is nullable and has no foreign key. In the
            // new table, deleting a price list cascades to its rates. The company key is NO
            // ACTION, so a company cannot be deleted while rate rows reference it. The unique
            // index on CompanyId and PriceListId admits one rate row per price list per company,
            // soft-deleted rows included.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.RewardPointsSettings', N'CalculationBasis') IS NULL
    ALTER TABLE [dbo].[RewardPointsSettings] ADD [CalculationBasis] int NOT NULL CONSTRAINT [DF_RewardPointsSettings_CalculationBasis] DEFAULT (1);
IF COL_LENGTH(N'dbo.RewardPointsSettings', N'PointsPerRupeeOfGrossProfit') IS NULL
    ALTER TABLE [dbo].[RewardPointsSettings] ADD [PointsPerRupeeOfGrossProfit] decimal(18,4) NOT NULL CONSTRAINT [DF_RewardPointsSettings_PointsPerRupeeOfGrossProfit] DEFAULT (0.02);
IF COL_LENGTH(N'dbo.RewardPointsSettings', N'EligibleStockGroupId') IS NULL
    ALTER TABLE [dbo].[RewardPointsSettings] ADD [EligibleStockGroupId] uniqueidentifier NULL;

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = N'RewardPointsPriceListRates')
BEGIN
    CREATE TABLE [dbo].[RewardPointsPriceListRates] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [PriceListId] UNIQUEIDENTIFIER NOT NULL,
        [PointsPerRupee] DECIMAL(18,4) NOT NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_RewardPointsPriceListRates_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_RewardPointsPriceListRates_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_RewardPointsPriceListRates] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_RewardPointsPriceListRates_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE NO ACTION,
        CONSTRAINT [FK_RewardPointsPriceListRates_PriceLists_PriceListId] FOREIGN KEY ([PriceListId]) REFERENCES [PriceLists] ([Id]) ON DELETE CASCADE
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_RewardPointsPriceListRates_CompanyId_PriceListId] ON [dbo].[RewardPointsPriceListRates] ([CompanyId], [PriceListId]);
END
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

/*
 * Creates the RewardPointsGpTierBands table, which holds a minimum GP percent and a points rate
 * for each company and stock item group. The table is created only when no table of that name
 * exists. An insert needs only the key, company, group and the two numbers, because CreatedAtUtc
 * and IsDeleted get server-side defaults.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations;

/// <summary>GP% tier bands per stock item group (points per ₹1000).</summary>
[DbContext(typeof(ApplicationDbContext))]
[Migration("20260928120000_AddRewardPointsGpTierBands")]
public class AddRewardPointsGpTierBands : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The unique index on company, group and MinGpPercent rejects two bands with the same
        // threshold for one group, even when one of them is soft-deleted. DECIMAL(9,4) keeps four
        // decimal places, so 12.5 and 12.5000 count as duplicates. The sys.tables check matches
        // the name in any schema.
        migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = N'RewardPointsGpTierBands')
BEGIN
    CREATE TABLE [dbo].[RewardPointsGpTierBands] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [StockItemGroupId] UNIQUEIDENTIFIER NOT NULL,
        [MinGpPercent] DECIMAL(9,4) NOT NULL,
        [PointsPerThousandRupees] DECIMAL(18,4) NOT NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_RewardPointsGpTierBands_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_RewardPointsGpTierBands_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_RewardPointsGpTierBands] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_RewardPointsGpTierBands_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE NO ACTION,
        CONSTRAINT [FK_RewardPointsGpTierBands_StockItemGroups_StockItemGroupId] FOREIGN KEY ([StockItemGroupId]) REFERENCES [StockItemGroups] ([Id]) ON DELETE NO ACTION
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_RewardPointsGpTierBands_CompanyId_StockItemGroupId_MinGpPercent] ON [dbo].[RewardPointsGpTierBands] ([CompanyId], [StockItemGroupId], [MinGpPercent]);
    CREATE NONCLUSTERED INDEX [IX_RewardPointsGpTierBands_StockItemGroupId] ON [dbo].[RewardPointsGpTierBands] ([StockItemGroupId]);
END
");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // No destructive down.
    }
}

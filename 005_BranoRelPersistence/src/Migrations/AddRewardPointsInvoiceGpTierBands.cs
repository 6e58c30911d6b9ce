/*
 * Creates the RewardPointsInvoiceGpTierBands table, a company-wide list of GP percent thresholds,
 * each with a points rate. Unlike the per-group table, it has no stock item group column. The
 * CREATE runs only when the table is absent, and the table carries the same audit and soft-delete
 * columns as the other reward tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations;

/// <summary>Company-wide GP%-based invoice reward tiers (weighted GP% across invoice lines → points per ₹1000).</summary>
[DbContext(typeof(ApplicationDbContext))]
[Migration("20260929100000_AddRewardPointsInvoiceGpTierBands")]
public class AddRewardPointsInvoiceGpTierBands : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The unique (CompanyId, MinGpPercent) index allows one band per threshold for each
        // company, soft-deleted rows included. CreatedAtUtc defaults to SYSDATETIMEOFFSET() and
        // IsDeleted to 0 when an insert omits them.
        migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = N'RewardPointsInvoiceGpTierBands')
BEGIN
    CREATE TABLE [dbo].[RewardPointsInvoiceGpTierBands] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [MinGpPercent] DECIMAL(9,4) NOT NULL,
        [PointsPerThousandRupees] DECIMAL(18,4) NOT NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_RewardPointsInvoiceGpTierBands_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_RewardPointsInvoiceGpTierBands_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_RewardPointsInvoiceGpTierBands] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_RewardPointsInvoiceGpTierBands_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE NO ACTION
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_RewardPointsInvoiceGpTierBands_CompanyId_MinGpPercent] ON [dbo].[RewardPointsInvoiceGpTierBands] ([CompanyId], [MinGpPercent]);
END
");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // No destructive down.
    }
}

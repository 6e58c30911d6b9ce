/*
 * Adds PurchaseRateAlertEnabled and PurchaseRateAlertPercent to Companies, each only when absent,
 * and drops them again on Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    /// <summary>Adds the two columns the purchase-rate alert reads. The alert is switched off to start with.</summary>
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261127100000_AddPurchaseRateAlert")]
    public class AddPurchaseRateAlert : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both columns are NOT NULL, so each ADD carries a named default that fills existing
            // rows: 0 for the flag and 0.00 for the percent. decimal(5,2) accepts values up to
            // 999.99.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Companies', N'PurchaseRateAlertEnabled') IS NULL
    ALTER TABLE [dbo].[Companies] ADD [PurchaseRateAlertEnabled] bit NOT NULL CONSTRAINT [DF_Companies_PurchaseRateAlertEnabled] DEFAULT 0;
IF COL_LENGTH(N'dbo.Companies', N'PurchaseRateAlertPercent') IS NULL
    ALTER TABLE [dbo].[Companies] ADD [PurchaseRateAlertPercent] decimal(5,2) NOT NULL CONSTRAINT [DF_Companies_PurchaseRateAlertPercent] DEFAULT 0;
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQL Server will not drop a column while a default constraint is attached to it. Each
            // constraint therefore goes first, by the name Up gave it, and then the column.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Companies', N'PurchaseRateAlertPercent') IS NOT NULL
BEGIN
    ALTER TABLE [dbo].[Companies] DROP CONSTRAINT [DF_Companies_PurchaseRateAlertPercent];
    ALTER TABLE [dbo].[Companies] DROP COLUMN [PurchaseRateAlertPercent];
END
IF COL_LENGTH(N'dbo.Companies', N'PurchaseRateAlertEnabled') IS NOT NULL
BEGIN
    ALTER TABLE [dbo].[Companies] DROP CONSTRAINT [DF_Companies_PurchaseRateAlertEnabled];
    ALTER TABLE [dbo].[Companies] DROP COLUMN [PurchaseRateAlertEnabled];
END
");
        }
    }
}

/*
 * Adds a company-level stock costing method and per-item costing columns. Each is a nullable
 * integer or text column with no default, so existing companies and items read NULL until a value
 * is set.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261027120000_AddStockCostingMethod")]
    public class AddStockCostingMethod : Migration
    {
        /// <summary>
        /// Each column is checked on its own, so a database that already has only some of them gets
        /// just the missing ones. Companies and StockItems are skipped entirely when absent.
        /// StandardCostsJson is capped at 4000 characters.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Companies.StockCostingMethod — GUARDED.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Companies', N'StockCostingMethod') IS NULL
BEGIN
    ALTER TABLE [dbo].[Companies] ADD [StockCostingMethod] INT NULL;
END
");

            // StockItems costing columns — GUARDED.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[StockItems]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.StockItems', N'CostingMethod') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [CostingMethod] INT NULL;

    IF COL_LENGTH(N'dbo.StockItems', N'StandardCostsJson') IS NULL
        ALTER TABLE [dbo].[StockItems] ADD [StandardCostsJson] NVARCHAR(4000) NULL;
END
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

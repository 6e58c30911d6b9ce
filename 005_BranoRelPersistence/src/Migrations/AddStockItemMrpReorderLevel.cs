/*
 * Adds a nullable Mrp column and a ReorderLevel column defaulting to 0 to StockItems. In the same
 * batch it then moves a leading MRP value out of Description into Mrp.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// StockItem.Mrp (nullable) + StockItem.ReorderLevel (default 0).
    /// The desktop used to store MRP inside the description as "MRP:123.45"; this one-time update
    /// moves the prefix out of leftover descriptions into the new column. Fully idempotent.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261112160000_AddStockItemMrpReorderLevel")]
    public class AddStockItemMrpReorderLevel : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // EXEC delays compiling the UPDATE until after the ALTER above has added Mrp. For
            // MRP:123.45;Blue shirt the semicolon sits at position 11, so 6 characters from
            // position 5 give 123.45, and Description becomes Blue shirt. Without a semicolon, up
            // to 60 characters are read and Description becomes null. Rows whose value does not
            // parse or is not above zero stay as they were. Rows with Mrp already set are skipped,
            // so a rerun changes nothing.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.StockItems', N'Mrp') IS NULL
    ALTER TABLE [dbo].[StockItems] ADD [Mrp] decimal(18,2) NULL;
IF COL_LENGTH(N'dbo.StockItems', N'ReorderLevel') IS NULL
    ALTER TABLE [dbo].[StockItems] ADD [ReorderLevel] decimal(18,3) NOT NULL CONSTRAINT [DF_StockItems_ReorderLevel] DEFAULT 0;
-- The desktop used to keep MRP inside Description as ""MRP:123.45"" (overwriting the description). Move it to the MRP column once.
EXEC(N'
UPDATE [dbo].[StockItems]
SET [Mrp] = TRY_CAST(LTRIM(RTRIM(SUBSTRING([Description], 5,
                CASE WHEN CHARINDEX(N'';'', [Description]) > 0 THEN CHARINDEX(N'';'', [Description]) - 5 ELSE 60 END))) AS decimal(18,2)),
    [Description] = CASE WHEN CHARINDEX(N'';'', [Description]) > 0
                         THEN NULLIF(LTRIM(RTRIM(SUBSTRING([Description], CHARINDEX(N'';'', [Description]) + 1, 4000))), N'''')
                         ELSE NULL END
WHERE [Mrp] IS NULL AND [Description] LIKE N''MRP:%''
  AND TRY_CAST(LTRIM(RTRIM(SUBSTRING([Description], 5,
                CASE WHEN CHARINDEX(N'';'', [Description]) > 0 THEN CHARINDEX(N'';'', [Description]) - 5 ELSE 60 END))) AS decimal(18,2)) > 0;');
", suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The default constraint is dropped before its column, since SQL Server will not drop
            // a column that is bound to one.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.StockItems', N'ReorderLevel') IS NOT NULL
BEGIN
    ALTER TABLE [dbo].[StockItems] DROP CONSTRAINT [DF_StockItems_ReorderLevel];
    ALTER TABLE [dbo].[StockItems] DROP COLUMN [ReorderLevel];
END
IF COL_LENGTH(N'dbo.StockItems', N'Mrp') IS NOT NULL ALTER TABLE [dbo].[StockItems] DROP COLUMN [Mrp];
", suppressTransaction: false);
        }
    }
}

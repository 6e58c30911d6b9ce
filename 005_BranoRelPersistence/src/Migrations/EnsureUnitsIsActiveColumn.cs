/*
 * Adds an IsActive bit column to eight existing tables. A table is changed only if it exists and
 * does not already have the column. COL_LENGTH returns NULL when the column is absent. A missing
 * table also fails the check, so it is skipped without error. The statements do not depend on each
 * other, so their order does not matter.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Diagnostics;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261020143500_EnsureUnitsIsActiveColumn")]
    public partial class EnsureUnitsIsActiveColumn : Migration
    {
        /// <summary>
        /// The DEFAULT (1) constraint fills every existing row, which lets the new column be NOT
        /// NULL on a table that already has data. Those rows therefore come out active.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Safety net: adds any missing IsActive column (defaulting to 1) to
            // existing tables, leaving tables that already have it untouched.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[Units]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Units', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[Units] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_Units_IsActive] DEFAULT (1);
END
", suppressTransaction: false);

            // Each constraint name follows DF_<Table>_IsActive. Later changes to the column may
            // need to drop the constraint by that name first.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[StockItemGroups]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.StockItemGroups', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[StockItemGroups] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_StockItemGroups_IsActive] DEFAULT (1);
END
", suppressTransaction: false);

            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[StockItems]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.StockItems', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[StockItems] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_StockItems_IsActive] DEFAULT (1);
END
", suppressTransaction: false);

            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[Ledgers]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Ledgers', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[Ledgers] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_Ledgers_IsActive] DEFAULT (1);
END
", suppressTransaction: false);

            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[VoucherTypes]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.VoucherTypes', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[VoucherTypes] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_VoucherTypes_IsActive] DEFAULT (1);
END
", suppressTransaction: false);

            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[Salesmen]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Salesmen', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[Salesmen] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_Salesmen_IsActive] DEFAULT (1);
END
", suppressTransaction: false);

            // Companies is checked for existence like the other tables, so a database without it
            // is skipped here too.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Companies', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[Companies] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_Companies_IsActive] DEFAULT (1);
END
", suppressTransaction: false);

            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[Users]', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Users', N'IsActive') IS NULL
BEGIN
    ALTER TABLE [dbo].[Users] ADD [IsActive] BIT NOT NULL CONSTRAINT [DF_Users_IsActive] DEFAULT (1);
END
", suppressTransaction: false);
        }

        /// <summary>
        /// Down does nothing, so rolling back leaves any added columns and their default
        /// constraints in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}

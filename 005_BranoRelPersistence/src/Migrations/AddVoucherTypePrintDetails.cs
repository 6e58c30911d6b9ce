/*
 * Adds four nullable text columns for voucher print details to VoucherTypes and drops them on
 * rollback, with each statement guarded by COL_LENGTH.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// VoucherTypes print details: Abbreviation, PrintTitle, Declaration and Jurisdiction. Idempotent.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261113090000_AddVoucherTypePrintDetails")]
    public class AddVoucherTypePrintDetails : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The columns are nullable with no default constraint, so existing voucher types read
            // null and no constraint has to be dropped later. A column that already exists is left
            // untouched, even if its length differs.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.VoucherTypes', N'Abbreviation') IS NULL ALTER TABLE [dbo].[VoucherTypes] ADD [Abbreviation] nvarchar(10) NULL;
IF COL_LENGTH(N'dbo.VoucherTypes', N'PrintTitle') IS NULL ALTER TABLE [dbo].[VoucherTypes] ADD [PrintTitle] nvarchar(100) NULL;
IF COL_LENGTH(N'dbo.VoucherTypes', N'Declaration') IS NULL ALTER TABLE [dbo].[VoucherTypes] ADD [Declaration] nvarchar(1000) NULL;
IF COL_LENGTH(N'dbo.VoucherTypes', N'Jurisdiction') IS NULL ALTER TABLE [dbo].[VoucherTypes] ADD [Jurisdiction] nvarchar(100) NULL;
", suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run in reverse order of creation. Since each one checks for its column first,
            // running Down twice, or after a partial Up, does not fail.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.VoucherTypes', N'Jurisdiction') IS NOT NULL ALTER TABLE [dbo].[VoucherTypes] DROP COLUMN [Jurisdiction];
IF COL_LENGTH(N'dbo.VoucherTypes', N'Declaration') IS NOT NULL ALTER TABLE [dbo].[VoucherTypes] DROP COLUMN [Declaration];
IF COL_LENGTH(N'dbo.VoucherTypes', N'PrintTitle') IS NOT NULL ALTER TABLE [dbo].[VoucherTypes] DROP COLUMN [PrintTitle];
IF COL_LENGTH(N'dbo.VoucherTypes', N'Abbreviation') IS NOT NULL ALTER TABLE [dbo].[VoucherTypes] DROP COLUMN [Abbreviation];
", suppressTransaction: false);
        }
    }
}

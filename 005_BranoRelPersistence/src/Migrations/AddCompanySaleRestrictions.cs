using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260923120000_AddCompanySaleRestrictions")]
    /// <inheritdoc />
    public partial class AddCompanySaleRestrictions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IF COL_LENGTH ... IS NULL keeps the statement idempotent if it ever re-runs
            // against a database that already has the column — same pattern as
            // 20260920120000_AddCompanyStockBasis.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Companies', N'RestrictSaleBelowDpPrice') IS NULL
    ALTER TABLE [dbo].[Companies] ADD [RestrictSaleBelowDpPrice] bit NOT NULL DEFAULT (0);

IF COL_LENGTH(N'dbo.Companies', N'RestrictSaleOnInsufficientStock') IS NULL
    ALTER TABLE [dbo].[Companies] ADD [RestrictSaleOnInsufficientStock] bit NOT NULL DEFAULT (0);
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

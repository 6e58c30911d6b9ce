using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260920120000_AddCompanyStockBasis")]
    public partial class AddCompanyStockBasis : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Adds Companies.UseStockLedgerForFinancials (bit, nullable).
            // Guarded with COL_LENGTH so re-running against a database that already has the
            // column is a safe no-op rather than an error.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Companies', N'UseStockLedgerForFinancials') IS NULL
    ALTER TABLE [dbo].[Companies] ADD [UseStockLedgerForFinancials] bit NULL;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

/*
 * Adds two company-level invoice settings to the Companies table through raw SQL, each guarded so
 * the migration can run again on a database that already has the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations
{
    /// <summary>Adds e-way bill threshold and dispatch-details-before-save invoice compliance settings to Company.</summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261002150000_AddCompanyInvoiceComplianceSettings")]
    public class AddCompanyInvoiceComplianceSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOT NULL columns need these named DEFAULT constraints so that existing company rows
            // get a value: 50000.0 for the threshold and 0 (false) for the dispatch flag.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Companies', N'EWayBillThreshold') IS NULL
    ALTER TABLE [dbo].[Companies] ADD [EWayBillThreshold] decimal(18,2) NOT NULL CONSTRAINT [DF_Companies_EWayBillThreshold] DEFAULT (50000.0);
IF COL_LENGTH(N'dbo.Companies', N'RequireDispatchDetailsBeforeSave') IS NULL
    ALTER TABLE [dbo].[Companies] ADD [RequireDispatchDetailsBeforeSave] bit NOT NULL CONSTRAINT [DF_Companies_RequireDispatchDetailsBeforeSave] DEFAULT (0);
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Columns kept on rollback.
        }
    }
}

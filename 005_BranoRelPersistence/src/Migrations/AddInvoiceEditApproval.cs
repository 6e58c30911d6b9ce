/*
 * Adds an int InvoiceEditApproval column to Companies, where existing rows take the default 0, and
 * removes it again on rollback. Each statement checks COL_LENGTH or OBJECT_ID first, so it can run
 * more than once.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// Company.InvoiceEditApproval: the edit-approval setting for invoices.
    /// Backward-compatible default of 0. Idempotent.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261115120000_AddInvoiceEditApproval")]
    public class AddInvoiceEditApproval : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Companies', N'InvoiceEditApproval') IS NULL ALTER TABLE [dbo].[Companies] ADD [InvoiceEditApproval] int NOT NULL CONSTRAINT [DF_Companies_InvoiceEditApproval] DEFAULT 0;
", suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The named default constraint is dropped before the column because SQL Server refuses
            // to drop a column still bound to a default. Checking it by name with object type D
            // keeps a repeated run from failing.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.DF_Companies_InvoiceEditApproval', N'D') IS NOT NULL ALTER TABLE [dbo].[Companies] DROP CONSTRAINT [DF_Companies_InvoiceEditApproval];
IF COL_LENGTH(N'dbo.Companies', N'InvoiceEditApproval') IS NOT NULL ALTER TABLE [dbo].[Companies] DROP COLUMN [InvoiceEditApproval];
", suppressTransaction: false);
        }
    }
}

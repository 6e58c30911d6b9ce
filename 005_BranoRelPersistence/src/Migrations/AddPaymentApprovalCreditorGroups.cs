using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations
{
    /// <summary>Adds CreditorAccountGroupIdsCsv to PaymentApprovalSettings so Finance presence can be gated per creditor-side
    /// account group (Sundry Creditors, etc.). Comma-separated IDs; null/empty = legacy "everyone" behaviour.</summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260930090000_AddPaymentApprovalCreditorGroups")]
    public class AddPaymentApprovalCreditorGroups : Migration
    {
        /// <summary>
        /// The column is nullable, so existing settings rows get null.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // nvarchar(4000) limits how many group ids fit in the list. A 36-character id plus a
            // comma allows about 108 ids.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[PaymentApprovalSettings]') AND name = N'CreditorAccountGroupIdsCsv')
BEGIN
    ALTER TABLE [dbo].[PaymentApprovalSettings] ADD [CreditorAccountGroupIdsCsv] NVARCHAR(4000) NULL;
END
");
        }

        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}

/*
 * Adds a nullable GstRatePercent column to Ledgers, but only when the table has no column of that
 * name yet.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260925110000_AddLedgerGstRatePercent")]
    /// <inheritdoc />
    public partial class AddLedgerGstRatePercent : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DECIMAL(5,2) holds values up to 999.99 with two decimal places, so 18.125 is stored
            // rounded to 18.13. Existing ledgers get NULL because no default is given.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[Ledgers]') AND name = N'GstRatePercent')
BEGIN
    ALTER TABLE [dbo].[Ledgers] ADD [GstRatePercent] DECIMAL(5,2) NULL;
END
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

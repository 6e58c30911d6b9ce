/*
 * Adds a nullable Alias column of up to 200 characters to the Ledgers table when it is missing, so
 * the migration can run against a database that already has it.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260925090000_AddLedgerAlias")]
    /// <inheritdoc />
    public partial class AddLedgerAlias : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The sys.columns lookup matches on the table's object id and the column name.
            // Existing ledgers get NULL because the column has no default.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[Ledgers]') AND name = N'Alias')
BEGIN
    ALTER TABLE [dbo].[Ledgers] ADD [Alias] NVARCHAR(200) NULL;
END
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

/*
 * Adds two nullable int columns, MarginCostingMethod and ProductionCostBasis, to Companies.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261125120000_AddMarginCostingMethod")]
    public class AddMarginCostingMethod : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each ADD runs only when COL_LENGTH finds no such column, and the whole block is
            // skipped when Companies is missing, so running it again changes nothing. Existing
            // rows get NULL in both columns.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'dbo.Companies', N'MarginCostingMethod') IS NULL
        ALTER TABLE [dbo].[Companies] ADD [MarginCostingMethod] INT NULL;

    IF COL_LENGTH(N'dbo.Companies', N'ProductionCostBasis') IS NULL
        ALTER TABLE [dbo].[Companies] ADD [ProductionCostBasis] INT NULL;
END
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // A column add only, with nothing that was there to bring back — nothing to undo.
        }
    }
}

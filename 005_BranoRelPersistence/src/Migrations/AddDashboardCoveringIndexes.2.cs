/*
 * Holds the rollback for two dashboard indexes. Up has an empty body here. Down removes a named
 * index from OrderOutstandings and one from ClosingStocks.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(ApplicationDbContext))]
[Migration("20260914073546_AddDashboardCoveringIndexes")]
public partial class AddDashboardCoveringIndexes : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each DROP INDEX runs only when OBJECT_ID finds a user table ('U') and sys.indexes has an
        // index of that exact name on it. Down therefore completes even on a database where either
        // table or index is absent. The two checks are independent, so one can drop while the
        // other is skipped.
        migrationBuilder.Sql(
            """
            IF OBJECT_ID(N'[dbo].[OrderOutstandings]', N'U') IS NOT NULL
               AND EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'[dbo].[OrderOutstandings]') AND name = N'IX_OrderOutstandings_CompanyId_IsDeleted_IsCancelled')
                DROP INDEX [IX_OrderOutstandings_CompanyId_IsDeleted_IsCancelled] ON [dbo].[OrderOutstandings];
            IF OBJECT_ID(N'[dbo].[ClosingStocks]', N'U') IS NOT NULL
               AND EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'[dbo].[ClosingStocks]') AND name = N'IX_ClosingStocks_CompanyId_IsDeleted_ClosingValueDate')
                DROP INDEX [IX_ClosingStocks_CompanyId_IsDeleted_ClosingValueDate] ON [dbo].[ClosingStocks];
            """);
    }
}

/*
 * Extends GpPlHeadConfigurations with a JSON list of ledger ids. Up acts only on a table that
 * exists and still lacks the column. Down removes the column together with its named default.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// Adds an ExcludedLedgerIdsJson column to GpPlHeadConfigurations. An empty '[]' default
    /// means nothing is excluded for existing rows.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261009100000_AddGpPlExcludedLedgers")]
    public class AddGpPlExcludedLedgers : Migration
    {
        /// <summary>
        /// When GpPlHeadConfigurations is absent, Up does nothing and this migration never creates
        /// the column. It depends on the table from AddGpPlHeadConfiguration, which has a lower
        /// migration id and so runs first.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("""
                IF OBJECT_ID(N'dbo.GpPlHeadConfigurations', N'U') IS NOT NULL
                   AND COL_LENGTH(N'dbo.GpPlHeadConfigurations', N'ExcludedLedgerIdsJson') IS NULL
                BEGIN
                    ALTER TABLE [dbo].[GpPlHeadConfigurations]
                        ADD [ExcludedLedgerIdsJson] nvarchar(4000) NOT NULL
                            CONSTRAINT [DF_GpPlHeadConfigurations_ExcludedLedgerIdsJson] DEFAULT N'[]';
                END
                """);
        }

        /// <summary>
        /// The default constraint is dropped first because SQL Server will not drop a column that a
        /// default constraint is still bound to.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("""
                IF COL_LENGTH(N'dbo.GpPlHeadConfigurations', N'ExcludedLedgerIdsJson') IS NOT NULL
                BEGIN
                    ALTER TABLE [dbo].[GpPlHeadConfigurations] DROP CONSTRAINT IF EXISTS [DF_GpPlHeadConfigurations_ExcludedLedgerIdsJson];
                    ALTER TABLE [dbo].[GpPlHeadConfigurations] DROP COLUMN [ExcludedLedgerIdsJson];
                END
                """);
        }
    }
}

/*
 * Adds a nullable MinAmount column with two decimal places to ReportConfigurations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261025100000_AddReportConfigurationMinAmount")]
    public class AddReportConfigurationMinAmount : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The COL_LENGTH test turns a rerun into a no-op. Existing rows receive NULL, since
            // the column has no default.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.ReportConfigurations', N'MinAmount') IS NULL
    ALTER TABLE [dbo].[ReportConfigurations] ADD [MinAmount] decimal(18,2) NULL;
");
        }

        /// <summary>
        /// Down issues no statements, so the column stays after a rollback.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

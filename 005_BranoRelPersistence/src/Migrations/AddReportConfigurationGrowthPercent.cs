/*
 * Up adds the column only when COL_LENGTH reports it absent, and existing report configurations
 * get NULL. Down leaves the schema unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// Adds a nullable GrowthPercent column to ReportConfigurations.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261010100000_AddReportConfigurationGrowthPercent")]
    public class AddReportConfigurationGrowthPercent : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // decimal(5,2) allows three digits before the point and two after, so values run from
            // -999.99 to 999.99, and 1000 overflows.
            migrationBuilder.Sql("""
                IF COL_LENGTH(N'dbo.ReportConfigurations', N'GrowthPercent') IS NULL
                    ALTER TABLE [dbo].[ReportConfigurations] ADD [GrowthPercent] decimal(5,2) NULL;
                """);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

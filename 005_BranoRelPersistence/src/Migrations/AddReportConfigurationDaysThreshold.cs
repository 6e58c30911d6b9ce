/*
 * Adds a nullable integer DaysThreshold column to ReportConfigurations, skipping the ALTER when
 * COL_LENGTH shows the column already exists.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations;

[DbContext(typeof(ApplicationDbContext))]
[Migration("20261002090000_AddReportConfigurationDaysThreshold")]
public class AddReportConfigurationDaysThreshold : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.ReportConfigurations', N'DaysThreshold') IS NULL
    ALTER TABLE [dbo].[ReportConfigurations] ADD [DaysThreshold] int NULL;
");
    }

    /// <summary>
    /// Down is empty, so a rollback leaves the column and its values in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) { }
}

/*
 * Adds a business-hours-only flag and business start and end times to TallySyncConfigurations,
 * each column only when it is missing.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260924080000_AddTallySyncBusinessHours")]
    public partial class AddTallySyncBusinessHours : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The NOT NULL flag fills existing rows with 0. The two time columns are nullable, and
            // SQL Server fills existing rows with a default only for NOT NULL columns or with WITH
            // VALUES. Existing rows therefore get NULL, and only later inserts that omit the
            // columns receive 09:00 and 20:00. The defaults are unnamed, so SQL Server generates
            // the constraint names.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.TallySyncConfigurations', N'BusinessHoursOnly') IS NULL
    ALTER TABLE [dbo].[TallySyncConfigurations] ADD [BusinessHoursOnly] bit NOT NULL DEFAULT (0);

IF COL_LENGTH(N'dbo.TallySyncConfigurations', N'BusinessHoursStartTime') IS NULL
    ALTER TABLE [dbo].[TallySyncConfigurations] ADD [BusinessHoursStartTime] nvarchar(10) NULL DEFAULT (N'09:00');

IF COL_LENGTH(N'dbo.TallySyncConfigurations', N'BusinessHoursEndTime') IS NULL
    ALTER TABLE [dbo].[TallySyncConfigurations] ADD [BusinessHoursEndTime] nvarchar(10) NULL DEFAULT (N'20:00');
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

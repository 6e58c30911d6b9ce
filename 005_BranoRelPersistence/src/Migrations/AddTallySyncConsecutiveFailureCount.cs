/*
 * Adds a ConsecutiveScheduledFailureCount integer to TallySyncConfigurations when the column is
 * absent.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260922180000_AddTallySyncConsecutiveFailureCount")]
    public partial class AddTallySyncConsecutiveFailureCount : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOT NULL with DEFAULT (0) sets the count to 0 on every existing configuration row.
            // No constraint name is given, so SQL Server generates one for the default.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.TallySyncConfigurations', N'ConsecutiveScheduledFailureCount') IS NULL
    ALTER TABLE [dbo].[TallySyncConfigurations] ADD [ConsecutiveScheduledFailureCount] int NOT NULL DEFAULT (0);
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

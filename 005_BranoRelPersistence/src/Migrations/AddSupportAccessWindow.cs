/*
 * Adds a nullable SupportAccessUntilUtc timestamp column to Users when that table exists and lacks
 * the column, so a rerun changes nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261105120000_AddSupportAccessWindow")]
    /// <inheritdoc />
    public class AddSupportAccessWindow : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so every existing user row starts with
            // NULL. COL_LENGTH returning NULL is what marks the column as absent.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'[dbo].[Users]', N'U') IS NOT NULL
                   AND COL_LENGTH(N'dbo.Users', N'SupportAccessUntilUtc') IS NULL
                BEGIN
                    ALTER TABLE [dbo].[Users] ADD [SupportAccessUntilUtc] DATETIMEOFFSET NULL;
                END
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

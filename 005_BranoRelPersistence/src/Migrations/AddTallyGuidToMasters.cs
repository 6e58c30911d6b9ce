/*
 * Up loops over the four table names and sends two guarded statements for each table: first the
 * column, then the index that uses it. Down makes no change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// Adds a nullable TallyGuid column and a filtered (CompanyId, TallyGuid) index to four masters.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261008100000_AddTallyGuidToMasters")]
    public class AddTallyGuidToMasters : Migration
    {
        /// <summary>
        /// Each name is spliced into both the SQL text and the index name, so every entry must name
        /// a dbo table that has a CompanyId column.
        /// </summary>
        private static readonly string[] Tables = new[]
        {
            "Ledgers", "AccountGroups", "StockItems", "StockItemGroups"
        };

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            foreach (var table in Tables)
            {
                migrationBuilder.Sql($"""
                    IF COL_LENGTH(N'dbo.{table}', N'TallyGuid') IS NULL
                        ALTER TABLE [dbo].[{table}] ADD [TallyGuid] nvarchar(64) NULL;
                    """);

                // The index is not unique, so two rows of one company may carry the same
                // TallyGuid. The filter keeps rows whose TallyGuid is NULL out of the index.
                migrationBuilder.Sql($"""
                    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_{table}_CompanyId_TallyGuid' AND object_id = OBJECT_ID(N'dbo.{table}'))
                        CREATE NONCLUSTERED INDEX [IX_{table}_CompanyId_TallyGuid]
                            ON [dbo].[{table}] ([CompanyId], [TallyGuid])
                            WHERE [TallyGuid] IS NOT NULL;
                    """);
            }
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

/*
 * Creates the LedgerStockValueEntries table, which holds a dated decimal value per ledger within a
 * company, together with its indexes. All of it is skipped when a table of that name already
 * exists, and Down removes the table.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260924090000_AddLedgerStockValueEntries")]
    /// <inheritdoc />
    public partial class AddLedgerStockValueEntries : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The existence check looks at sys.tables by name only, so a table with this name in
            // any schema skips creation. The unique index is filtered on IsDeleted = 0, so a
            // ledger may have one live row per AsOfDate while soft-deleted rows for that date do
            // not block a new one. For example, if ledger L has a deleted row for a date,
            // inserting a live row for L on that date succeeds, but a second live row fails.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'LedgerStockValueEntries')
BEGIN
    CREATE TABLE [LedgerStockValueEntries] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [LedgerId] uniqueidentifier NOT NULL,
        [AsOfDate] date NOT NULL,
        [Value] decimal(18,2) NOT NULL,
        [Narration] nvarchar(500) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_LedgerStockValueEntries] PRIMARY KEY ([Id]),
        CONSTRAINT [FK_LedgerStockValueEntries_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE NO ACTION,
        CONSTRAINT [FK_LedgerStockValueEntries_Ledgers_LedgerId] FOREIGN KEY ([LedgerId]) REFERENCES [Ledgers] ([Id]) ON DELETE NO ACTION
    );
    CREATE UNIQUE INDEX [IX_LedgerStockValueEntries_LedgerId_AsOfDate] ON [LedgerStockValueEntries] ([LedgerId], [AsOfDate]) WHERE [IsDeleted] = 0;
    CREATE INDEX [IX_LedgerStockValueEntries_CompanyId] ON [LedgerStockValueEntries] ([CompanyId]);
END
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the table together with its indexes and constraints.
            migrationBuilder.DropTable(name: "LedgerStockValueEntries");
        }
    }
}

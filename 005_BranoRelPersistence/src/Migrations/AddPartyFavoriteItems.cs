/*
 * Creates the PartyFavoriteItems table, which pairs a party ledger with a stock item inside a
 * company, plus one unique index and two plain ones. All of it is skipped if a table of that name
 * already exists.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260928090000_AddPartyFavoriteItems")]
    /// <inheritdoc />
    public partial class AddPartyFavoriteItems : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CreatedAtUtc and IsDeleted carry named defaults, so an insert that omits them gets
            // the server's current time and 0. The unique index spans CompanyId, LedgerId and
            // StockItemId with no IsDeleted filter, so a soft-deleted row still holds its
            // combination and adding the same ledger and item again hits the index. The separate
            // LedgerId and StockItemId indexes serve lookups on those columns alone, since neither
            // column leads the unique index. Every foreign key is NO ACTION, so a referenced
            // company, ledger or stock item cannot be deleted while favorites point at it.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = N'PartyFavoriteItems')
BEGIN
    CREATE TABLE [dbo].[PartyFavoriteItems] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [LedgerId] UNIQUEIDENTIFIER NOT NULL,
        [StockItemId] UNIQUEIDENTIFIER NOT NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_PartyFavoriteItems_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_PartyFavoriteItems_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_PartyFavoriteItems] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_PartyFavoriteItems_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE NO ACTION,
        CONSTRAINT [FK_PartyFavoriteItems_Ledgers_LedgerId] FOREIGN KEY ([LedgerId]) REFERENCES [Ledgers] ([Id]) ON DELETE NO ACTION,
        CONSTRAINT [FK_PartyFavoriteItems_StockItems_StockItemId] FOREIGN KEY ([StockItemId]) REFERENCES [StockItems] ([Id]) ON DELETE NO ACTION
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_PartyFavoriteItems_CompanyId_LedgerId_StockItemId] ON [dbo].[PartyFavoriteItems] ([CompanyId], [LedgerId], [StockItemId]);
    CREATE NONCLUSTERED INDEX [IX_PartyFavoriteItems_LedgerId] ON [dbo].[PartyFavoriteItems] ([LedgerId]);
    CREATE NONCLUSTERED INDEX [IX_PartyFavoriteItems_StockItemId] ON [dbo].[PartyFavoriteItems] ([StockItemId]);
END
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

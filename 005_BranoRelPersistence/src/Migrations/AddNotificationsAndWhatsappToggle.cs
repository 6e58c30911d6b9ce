/*
 * Adds a per-company WhatsappNotificationsEnabled flag and creates the Notifications table, which
 * ties each message to a company, a party ledger and optionally a voucher. Both changes are
 * guarded, so an existing column or table is left alone. Down drops only the table.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260922170000_AddNotificationsAndWhatsappToggle")]
    public partial class AddNotificationsAndWhatsappToggle : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The flag is NOT NULL with a named default of 0, so every existing company row is
            // filled with 0 when the column is added. Channel and Status are stored as plain ints.
            // All three foreign keys use NO ACTION, so a company, ledger or voucher with
            // notifications cannot be deleted while those rows remain. The composite index leads
            // with CompanyId and PartyLedgerId and ends with CreatedAtUtc, which fits lookups of
            // one party's notifications in time order.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Companies', N'WhatsappNotificationsEnabled') IS NULL
    ALTER TABLE [dbo].[Companies] ADD [WhatsappNotificationsEnabled] bit NOT NULL CONSTRAINT [DF_Companies_WhatsappNotificationsEnabled] DEFAULT (0);

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Notifications')
BEGIN
    CREATE TABLE [Notifications] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [PartyLedgerId] uniqueidentifier NOT NULL,
        [VoucherId] uniqueidentifier NULL,
        [Title] nvarchar(200) NOT NULL,
        [Message] nvarchar(1000) NOT NULL,
        [Channel] int NOT NULL,
        [Status] int NOT NULL,
        [ReadAtUtc] datetimeoffset NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_Notifications] PRIMARY KEY ([Id]),
        CONSTRAINT [FK_Notifications_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE NO ACTION,
        CONSTRAINT [FK_Notifications_Ledgers_PartyLedgerId] FOREIGN KEY ([PartyLedgerId]) REFERENCES [Ledgers] ([Id]) ON DELETE NO ACTION,
        CONSTRAINT [FK_Notifications_Vouchers_VoucherId] FOREIGN KEY ([VoucherId]) REFERENCES [Vouchers] ([Id]) ON DELETE NO ACTION
    );
    CREATE INDEX [IX_Notifications_CompanyId_PartyLedgerId_CreatedAtUtc] ON [Notifications] ([CompanyId], [PartyLedgerId], [CreatedAtUtc]);
    CREATE INDEX [IX_Notifications_VoucherId] ON [Notifications] ([VoucherId]);
END
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the Notifications table. The WhatsappNotificationsEnabled column added in Up
            // stays on Companies.
            migrationBuilder.DropTable(name: "Notifications");
        }
    }
}

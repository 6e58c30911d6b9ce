/*
 * Links notifications to offers by adding a nullable OfferId column to Notifications, a foreign
 * key to Offers.Id and an index on the column. Each step is checked, so a re-run adds only what is
 * missing. This migration id sorts after the one that creates Notifications, so EF Core applies
 * that one first.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260928091500_AddNotificationOfferId")]
    /// <inheritdoc />
    public partial class AddNotificationOfferId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The foreign key and index checks look up the names across the whole database, not on
            // Notifications alone. ON DELETE NO ACTION means an offer still referenced by a
            // notification cannot be deleted.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Notifications', N'OfferId') IS NULL
    ALTER TABLE [dbo].[Notifications] ADD [OfferId] uniqueidentifier NULL;

IF COL_LENGTH(N'dbo.Notifications', N'OfferId') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Notifications_Offers_OfferId')
BEGIN
    ALTER TABLE [dbo].[Notifications]
        ADD CONSTRAINT [FK_Notifications_Offers_OfferId] FOREIGN KEY ([OfferId]) REFERENCES [Offers] ([Id]) ON DELETE NO ACTION;
END

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Notifications_OfferId')
    CREATE NONCLUSTERED INDEX [IX_Notifications_OfferId] ON [dbo].[Notifications] ([OfferId]);
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

/*
 * Creates the StaffNotifications table, which holds per-user messages that can optionally point to
 * a voucher, and then its three indexes. The table command runs first, and the index command then
 * checks each index by name on its own. If the table was not created, every index guard is false
 * and nothing happens.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261029120000_AddStaffNotifications")]
    /// <inheritdoc />
    public class AddStaffNotifications : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The table is created only when Companies, Users and Vouchers all exist, because its
            // three foreign keys reference them. If any one is missing, the table is skipped
            // without an error. VoucherId is nullable, and a NULL value passes its foreign key, so
            // a notification need not concern a voucher. Kind is stored as a plain integer. A NULL
            // ReadAtUtc is the only unread marker the schema holds.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'[dbo].[StaffNotifications]', N'U') IS NULL
                   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
                   AND OBJECT_ID(N'[dbo].[Users]', N'U') IS NOT NULL
                   AND OBJECT_ID(N'[dbo].[Vouchers]', N'U') IS NOT NULL
                BEGIN
                    CREATE TABLE [dbo].[StaffNotifications] (
                        [Id] UNIQUEIDENTIFIER NOT NULL,
                        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
                        [RecipientUserId] UNIQUEIDENTIFIER NOT NULL,
                        [VoucherId] UNIQUEIDENTIFIER NULL,
                        [Kind] INT NOT NULL,
                        [Title] NVARCHAR(200) NOT NULL,
                        [Message] NVARCHAR(1000) NOT NULL,
                        [ReadAtUtc] DATETIMEOFFSET NULL,
                        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_StaffNotifications_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
                        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
                        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
                        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
                        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_StaffNotifications_IsDeleted] DEFAULT (0),
                        [DeletedAtUtc] DATETIMEOFFSET NULL,
                        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
                        CONSTRAINT [PK_StaffNotifications] PRIMARY KEY CLUSTERED ([Id]),
                        CONSTRAINT [FK_StaffNotifications_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]),
                        CONSTRAINT [FK_StaffNotifications_Users_RecipientUserId] FOREIGN KEY ([RecipientUserId]) REFERENCES [dbo].[Users] ([Id]),
                        CONSTRAINT [FK_StaffNotifications_Vouchers_VoucherId] FOREIGN KEY ([VoucherId]) REFERENCES [dbo].[Vouchers] ([Id])
                    );
                END
                """);

            // Each index is created only if that name is absent from sys.indexes for the table, so
            // a partial earlier run just fills in the gaps. The first index leads with CompanyId,
            // so a lookup by recipient alone cannot seek on it. The separate RecipientUserId and
            // VoucherId indexes cover lookups on each of those foreign-key columns by itself.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'[dbo].[StaffNotifications]', N'U') IS NOT NULL
                   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_StaffNotifications_CompanyId_RecipientUserId_CreatedAtUtc' AND object_id = OBJECT_ID(N'[dbo].[StaffNotifications]'))
                    CREATE NONCLUSTERED INDEX [IX_StaffNotifications_CompanyId_RecipientUserId_CreatedAtUtc] ON [dbo].[StaffNotifications] ([CompanyId], [RecipientUserId], [CreatedAtUtc]);
                IF OBJECT_ID(N'[dbo].[StaffNotifications]', N'U') IS NOT NULL
                   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_StaffNotifications_RecipientUserId' AND object_id = OBJECT_ID(N'[dbo].[StaffNotifications]'))
                    CREATE NONCLUSTERED INDEX [IX_StaffNotifications_RecipientUserId] ON [dbo].[StaffNotifications] ([RecipientUserId]);
                IF OBJECT_ID(N'[dbo].[StaffNotifications]', N'U') IS NOT NULL
                   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_StaffNotifications_VoucherId' AND object_id = OBJECT_ID(N'[dbo].[StaffNotifications]'))
                    CREATE NONCLUSTERED INDEX [IX_StaffNotifications_VoucherId] ON [dbo].[StaffNotifications] ([VoucherId]);
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

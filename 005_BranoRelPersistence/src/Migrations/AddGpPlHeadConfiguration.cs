/*
 * Creates GpPlHeadConfigurations: per company and head key, a display name, a section, the account
 * groups and ledgers it draws on as JSON id lists, a display order, and audit and soft-delete
 * columns. Up creates the table and its index only when the table is absent. Down drops the table
 * when it is present.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261007140000_AddGpPlHeadConfiguration")]
    public class AddGpPlHeadConfiguration : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unique index is filtered on IsDeleted = 0, so HeadKey is unique per company
            // among live rows only. For example, a company may keep a soft-deleted row with a
            // given key and add a live row with the same key, but inserting a second live row with
            // that key fails. Both JSON columns are NOT NULL and default to N'[]'. ON DELETE
            // CASCADE removes a company's rows along with the company.
            migrationBuilder.Sql("""
                IF OBJECT_ID(N'dbo.GpPlHeadConfigurations', N'U') IS NULL
                BEGIN
                    CREATE TABLE [dbo].[GpPlHeadConfigurations] (
                        [Id] uniqueidentifier NOT NULL PRIMARY KEY,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [HeadKey] nvarchar(100) NOT NULL,
                        [DisplayName] nvarchar(200) NOT NULL,
                        [Section] nvarchar(50) NOT NULL,
                        [AccountGroupIdsJson] nvarchar(4000) NOT NULL CONSTRAINT [DF_GpPlHeadConfigurations_AccountGroupIdsJson] DEFAULT N'[]',
                        [LedgerIdsJson] nvarchar(4000) NOT NULL CONSTRAINT [DF_GpPlHeadConfigurations_LedgerIdsJson] DEFAULT N'[]',
                        [CalculationLogicNote] nvarchar(1000) NULL,
                        [DisplayOrder] int NOT NULL CONSTRAINT [DF_GpPlHeadConfigurations_DisplayOrder] DEFAULT 0,
                        [CreatedAtUtc] datetimeoffset NOT NULL DEFAULT SYSUTCDATETIME(),
                        [LastModifiedAtUtc] datetimeoffset NULL,
                        [CreatedByUserId] uniqueidentifier NULL,
                        [LastModifiedByUserId] uniqueidentifier NULL,
                        [IsDeleted] bit NOT NULL DEFAULT 0,
                        [DeletedAtUtc] datetimeoffset NULL,
                        [DeletedByUserId] uniqueidentifier NULL,
                        CONSTRAINT [FK_GpPlHeadConfigurations_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]) ON DELETE CASCADE
                    );

                    CREATE UNIQUE NONCLUSTERED INDEX [IX_GpPlHeadConfigurations_CompanyId_HeadKey]
                        ON [dbo].[GpPlHeadConfigurations] ([CompanyId], [HeadKey])
                        WHERE [IsDeleted] = 0;
                END
                """);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("""
                IF OBJECT_ID(N'dbo.GpPlHeadConfigurations', N'U') IS NOT NULL
                    DROP TABLE [dbo].[GpPlHeadConfigurations];
                """);
        }
    }
}

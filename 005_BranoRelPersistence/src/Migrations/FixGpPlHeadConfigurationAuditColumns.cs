/*
 * Brings GpPlHeadConfigurations to the definition AddGpPlHeadConfiguration creates, with three
 * outcomes. With no table, the table is created. With a table that lacks CreatedAtUtc, the table
 * is dropped and rebuilt. With a table that has CreatedAtUtc, nothing happens. CreatedAtUtc is the
 * only column tested, so a table that has it but lacks another audit column, or the filtered
 * index, is left as it is. On a rebuild, existing rows are not copied across.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// Ensures GpPlHeadConfigurations carries the audit/soft-delete columns
    /// (CreatedAtUtc, LastModifiedAtUtc, CreatedByUserId, LastModifiedByUserId, IsDeleted, DeletedAtUtc, DeletedByUserId).
    /// Drops and re-creates the table when it exists without them, and creates it when it is missing.
    /// Idempotent: safe to re-run.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261007143000_FixGpPlHeadConfigurationAuditColumns")]
    public class FixGpPlHeadConfigurationAuditColumns : Migration
    {
        /// <summary>
        /// By migration id this runs after AddGpPlHeadConfiguration and before
        /// AddGpPlExcludedLedgers, so the table it builds has no ExcludedLedgerIdsJson column; that
        /// later migration adds it. The whole check and rebuild is sent as a single SQL script.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both branches repeat the CREATE TABLE and CREATE UNIQUE INDEX text from
            // AddGpPlHeadConfiguration, so any change to the columns, defaults or key must be made
            // in all three places. DROP TABLE comes before CREATE TABLE because the default and
            // foreign-key constraint names are the same as the old table's, and SQL Server
            // requires constraint names to be unique within a schema; dropping the old table frees
            // them. For example, a table holding five rows but no CreatedAtUtc ends up empty, with
            // the filtered unique index on (CompanyId, HeadKey).
            migrationBuilder.Sql("""
                IF OBJECT_ID(N'dbo.GpPlHeadConfigurations', N'U') IS NOT NULL
                BEGIN
                    IF COL_LENGTH(N'dbo.GpPlHeadConfigurations', N'CreatedAtUtc') IS NULL
                    BEGIN
                        DROP TABLE [dbo].[GpPlHeadConfigurations];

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
                END
                ELSE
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

        /// <summary>
        /// Rolling back only this migration leaves the table in the form Up produced, and rows
        /// discarded by a rebuild are not restored.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The previous migration's down already drops the table if it exists; nothing to undo beyond that.
        }
    }
}

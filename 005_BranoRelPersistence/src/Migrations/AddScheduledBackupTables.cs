/*
 * Creates two per-company tables for scheduled backups: ScheduledBackupConfigurations holds
 * settings and last-run results, and ScheduledBackupLogs holds one row per backup run. Each CREATE
 * TABLE and its indexes run inside an IF NOT EXISTS block on sys.tables, so a table that already
 * exists is left as it is. Down drops both tables without checks.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260915160000_AddScheduledBackupTables")]
    public class AddScheduledBackupTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unique CompanyId index limits each company to one configuration row. The log
            // table has separate indexes on CompanyId and StartTime instead of one composite
            // index. FileSizeBytes is NOT NULL with no default, so every log insert must supply a
            // value, even for a failed run. Both foreign keys cascade from Companies, and none of
            // the columns has a default.
            migrationBuilder.Sql(
                """
                IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ScheduledBackupConfigurations')
                BEGIN
                    CREATE TABLE [ScheduledBackupConfigurations] (
                        [Id] uniqueidentifier NOT NULL,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [IsEnabled] bit NOT NULL,
                        [BackupTime] nvarchar(10) NOT NULL,
                        [BackupPassword] nvarchar(500) NULL,
                        [RetentionDays] int NOT NULL,
                        [StoragePath] nvarchar(1000) NULL,
                        [LastBackupTime] datetime2 NULL,
                        [LastBackupStatus] nvarchar(50) NULL,
                        [LastErrorMessage] nvarchar(4000) NULL,
                        [LastBackupFile] nvarchar(500) NULL,
                        [LastBackupSizeBytes] bigint NULL,
                        [CreatedAtUtc] datetimeoffset NOT NULL,
                        [CreatedByUserId] uniqueidentifier NULL,
                        [LastModifiedAtUtc] datetimeoffset NULL,
                        [LastModifiedByUserId] uniqueidentifier NULL,
                        [IsDeleted] bit NOT NULL,
                        [DeletedAtUtc] datetimeoffset NULL,
                        [DeletedByUserId] uniqueidentifier NULL,
                        CONSTRAINT [PK_ScheduledBackupConfigurations] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_ScheduledBackupConfigurations_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE CASCADE
                    );
                    CREATE UNIQUE INDEX [IX_ScheduledBackupConfigurations_CompanyId] ON [ScheduledBackupConfigurations] ([CompanyId]);
                END

                IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'ScheduledBackupLogs')
                BEGIN
                    CREATE TABLE [ScheduledBackupLogs] (
                        [Id] uniqueidentifier NOT NULL,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [TriggerType] nvarchar(50) NOT NULL,
                        [StartTime] datetime2 NOT NULL,
                        [EndTime] datetime2 NULL,
                        [Status] nvarchar(50) NOT NULL,
                        [FileName] nvarchar(500) NULL,
                        [FileSizeBytes] bigint NOT NULL,
                        [ErrorMessage] nvarchar(4000) NULL,
                        [CreatedAtUtc] datetimeoffset NOT NULL,
                        CONSTRAINT [PK_ScheduledBackupLogs] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_ScheduledBackupLogs_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE CASCADE
                    );
                    CREATE INDEX [IX_ScheduledBackupLogs_CompanyId] ON [ScheduledBackupLogs] ([CompanyId]);
                    CREATE INDEX [IX_ScheduledBackupLogs_StartTime] ON [ScheduledBackupLogs] ([StartTime]);
                END
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No foreign key joins the two tables, so dropping logs first is not required by
            // constraints; either order succeeds.
            migrationBuilder.DropTable(name: "ScheduledBackupLogs");
            migrationBuilder.DropTable(name: "ScheduledBackupConfigurations");
        }
    }
}

/*
 * Creates the SystemUpdateJobs table and its three indexes when the table is missing. When the
 * table exists, it adds only those of the Version, ReleaseNotes and BackupPath columns and the
 * Version index that are absent. This lets one migration serve both a database without the table
 * and one whose table lacks those columns. Down drops the whole table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    /// <summary>Creates the persistent system update log table; adds Version, ReleaseNotes and BackupPath columns when the table already exists.</summary>
    [DbContext(typeof(Context.ApplicationDbContext))]
    [Migration("20260929120000_AddSystemUpdateJobs")]
    public class AddSystemUpdateJobs : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Status is stored as text of up to 30 characters. LogText is NOT NULL with no
            // default, so every insert must supply a string, even an empty one. The ELSE branch
            // checks each column and the Version index separately, so it fills only the gaps and
            // leaves the other columns as they are.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'SystemUpdateJobs')
BEGIN
    CREATE TABLE [SystemUpdateJobs] (
        [Id] uniqueidentifier NOT NULL,
        [Version] nvarchar(50) NULL,
        [ReleaseNotes] nvarchar(2000) NULL,
        [BackupPath] nvarchar(1000) NULL,
        [InitiatedByUserId] uniqueidentifier NOT NULL,
        [InitiatedByUserName] nvarchar(256) NOT NULL,
        [Status] nvarchar(30) NOT NULL,
        [StartedAtUtc] datetimeoffset NOT NULL,
        [CompletedAtUtc] datetimeoffset NULL,
        [CurrentStep] nvarchar(500) NULL,
        [LogText] nvarchar(max) NOT NULL,
        [ErrorMessage] nvarchar(4000) NULL,
        [BackendReleaseFolder] nvarchar(1000) NULL,
        [BackendRestartApplied] bit NOT NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_SystemUpdateJobs] PRIMARY KEY ([Id])
    );
    CREATE INDEX [IX_SystemUpdateJobs_StartedAtUtc] ON [SystemUpdateJobs] ([StartedAtUtc]);
    CREATE INDEX [IX_SystemUpdateJobs_Status] ON [SystemUpdateJobs] ([Status]);
    CREATE INDEX [IX_SystemUpdateJobs_Version] ON [SystemUpdateJobs] ([Version]);
END
ELSE
BEGIN
    IF COL_LENGTH('SystemUpdateJobs', 'Version') IS NULL
        ALTER TABLE [SystemUpdateJobs] ADD [Version] nvarchar(50) NULL;
    IF COL_LENGTH('SystemUpdateJobs', 'ReleaseNotes') IS NULL
        ALTER TABLE [SystemUpdateJobs] ADD [ReleaseNotes] nvarchar(2000) NULL;
    IF COL_LENGTH('SystemUpdateJobs', 'BackupPath') IS NULL
        ALTER TABLE [SystemUpdateJobs] ADD [BackupPath] nvarchar(1000) NULL;
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_SystemUpdateJobs_Version')
        CREATE INDEX [IX_SystemUpdateJobs_Version] ON [SystemUpdateJobs] ([Version]);
END
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every stored update log. Unlike Up, there is no existence
            // check here.
            migrationBuilder.DropTable(name: "SystemUpdateJobs");
        }
    }
}

/*
 * Creates the TallyExportProfiles table and its index on CompanyId and RunnerBranchId inside one
 * OBJECT_ID guard, so a rerun skips both when the table exists. If the table exists without the
 * index, the index is not added.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// Adds the Tally export-service profile table, idempotently.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261110120000_AddTallyExportProfiles")]
    public class AddTallyExportProfiles : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Defaults give a new profile IsEnabled, WithInventory and IncludeMasters set,
            // PerBranch and RunRequested clear, an IntervalMinutes of 30 and a BranchIdsJson
            // holding an empty JSON array. An insert therefore must supply only the NOT NULL
            // columns that have no default: Id, CompanyId, Name, RunnerBranchId, FromDate and
            // CreatedAtUtc. The watermark and last-run timestamps start null, and the Last
            // counters start at 0.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[TallyExportProfiles]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[TallyExportProfiles] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [Name] nvarchar(200) NOT NULL,
        [IsEnabled] bit NOT NULL CONSTRAINT [DF_TallyExportProfiles_IsEnabled] DEFAULT 1,
        [RunnerBranchId] uniqueidentifier NOT NULL,
        [BranchIdsJson] nvarchar(4000) NOT NULL CONSTRAINT [DF_TallyExportProfiles_BranchIds] DEFAULT N'[]',
        [PerBranch] bit NOT NULL CONSTRAINT [DF_TallyExportProfiles_PerBranch] DEFAULT 0,
        [TallyCompanyName] nvarchar(300) NULL,
        [WithInventory] bit NOT NULL CONSTRAINT [DF_TallyExportProfiles_WithInventory] DEFAULT 1,
        [IncludeMasters] bit NOT NULL CONSTRAINT [DF_TallyExportProfiles_IncludeMasters] DEFAULT 1,
        [FromDate] date NOT NULL,
        [IntervalMinutes] int NOT NULL CONSTRAINT [DF_TallyExportProfiles_Interval] DEFAULT 30,
        [RunRequested] bit NOT NULL CONSTRAINT [DF_TallyExportProfiles_RunRequested] DEFAULT 0,
        [WatermarkUtc] datetimeoffset NULL,
        [PendingWatermarkUtc] datetimeoffset NULL,
        [MastersSentAtUtc] datetimeoffset NULL,
        [LastRunAtUtc] datetimeoffset NULL,
        [LastSuccessAtUtc] datetimeoffset NULL,
        [LastRunOk] bit NULL,
        [LastMessage] nvarchar(2000) NULL,
        [LastCreated] int NOT NULL CONSTRAINT [DF_TallyExportProfiles_Created] DEFAULT 0,
        [LastAltered] int NOT NULL CONSTRAINT [DF_TallyExportProfiles_Altered] DEFAULT 0,
        [LastErrors] int NOT NULL CONSTRAINT [DF_TallyExportProfiles_Errors] DEFAULT 0,
        [LastMachine] nvarchar(100) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_TallyExportProfiles_IsDeleted] DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_TallyExportProfiles] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE NONCLUSTERED INDEX [IX_TallyExportProfiles_CompanyId_RunnerBranchId] ON [dbo].[TallyExportProfiles] ([CompanyId], [RunnerBranchId]);
END
", suppressTransaction: false);
        }

        /// <summary>
        /// Rollback runs no SQL, so the table and any profiles remain, and a later Up finds the
        /// table and does nothing.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}

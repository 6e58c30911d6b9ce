/*
 * Adds integrity-hold and verification columns to BranchSyncIdentities and creates the
 * BranchRestoreChecks table, which stores the counts and outcome of a branch restore check. Up
 * runs as one guarded batch, so reruns skip existing columns and an existing table. Down reverses
 * only the table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261030120000_AddBranchRestoreVerification")]
    /// <inheritdoc />
    public class AddBranchRestoreVerification : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IntegrityHold is NOT NULL, so it must carry a default. When the column is added,
            // every existing row gets 0. The other five new columns are nullable and start as
            // NULL. The block is skipped entirely if BranchSyncIdentities does not exist.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'[dbo].[BranchSyncIdentities]', N'U') IS NOT NULL
                BEGIN
                    IF COL_LENGTH(N'dbo.BranchSyncIdentities', N'IntegrityHold') IS NULL
                        ALTER TABLE [dbo].[BranchSyncIdentities] ADD [IntegrityHold] bit NOT NULL CONSTRAINT [DF_BranchSyncIdentities_IntegrityHold] DEFAULT 0;
                    IF COL_LENGTH(N'dbo.BranchSyncIdentities', N'IntegrityHoldReason') IS NULL
                        ALTER TABLE [dbo].[BranchSyncIdentities] ADD [IntegrityHoldReason] nvarchar(1000) NULL;
                    IF COL_LENGTH(N'dbo.BranchSyncIdentities', N'IntegrityHoldSinceUtc') IS NULL
                        ALTER TABLE [dbo].[BranchSyncIdentities] ADD [IntegrityHoldSinceUtc] datetimeoffset NULL;
                    IF COL_LENGTH(N'dbo.BranchSyncIdentities', N'VerifiedDatabaseStamp') IS NULL
                        ALTER TABLE [dbo].[BranchSyncIdentities] ADD [VerifiedDatabaseStamp] nvarchar(300) NULL;
                    IF COL_LENGTH(N'dbo.BranchSyncIdentities', N'IntegrityVerifiedAtUtc') IS NULL
                        ALTER TABLE [dbo].[BranchSyncIdentities] ADD [IntegrityVerifiedAtUtc] datetimeoffset NULL;
                    IF COL_LENGTH(N'dbo.BranchSyncIdentities', N'VerifiedHqEventId') IS NULL
                        ALTER TABLE [dbo].[BranchSyncIdentities] ADD [VerifiedHqEventId] uniqueidentifier NULL;
                END;

                IF OBJECT_ID(N'[dbo].[BranchRestoreChecks]', N'U') IS NULL
                BEGIN
                    CREATE TABLE [dbo].[BranchRestoreChecks] (
                        [Id] uniqueidentifier NOT NULL,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [BranchId] uniqueidentifier NOT NULL,
                        [CredentialId] uniqueidentifier NULL,
                        [Device] nvarchar(200) NOT NULL,
                        [Trigger] nvarchar(1000) NOT NULL,
                        [StartedAtUtc] datetimeoffset NOT NULL,
                        [FinishedAtUtc] datetimeoffset NOT NULL,
                        [Outcome] nvarchar(20) NOT NULL,
                        [HqVouchers] int NOT NULL,
                        [BranchVouchers] int NOT NULL,
                        [Downloaded] int NOT NULL,
                        [Updated] int NOT NULL,
                        [DeletedAtBranch] int NOT NULL,
                        [Resent] int NOT NULL,
                        [Conflicts] int NOT NULL,
                        [Remaining] int NOT NULL,
                        [MasterPackages] int NOT NULL,
                        [Summary] nvarchar(4000) NULL,
                        [CreatedAtUtc] datetimeoffset NOT NULL,
                        [CreatedByUserId] uniqueidentifier NULL,
                        [LastModifiedAtUtc] datetimeoffset NULL,
                        [LastModifiedByUserId] uniqueidentifier NULL,
                        [IsDeleted] bit NOT NULL CONSTRAINT [DF_BranchRestoreChecks_IsDeleted] DEFAULT 0,
                        [DeletedAtUtc] datetimeoffset NULL,
                        [DeletedByUserId] uniqueidentifier NULL,
                        CONSTRAINT [PK_BranchRestoreChecks] PRIMARY KEY CLUSTERED ([Id] ASC)
                    );
                    CREATE NONCLUSTERED INDEX [IX_BranchRestoreChecks_CompanyId_BranchId_FinishedAtUtc]
                        ON [dbo].[BranchRestoreChecks] ([CompanyId], [BranchId], [FinishedAtUtc]);
                END;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops only BranchRestoreChecks, and its index goes with it. The six columns
            // added to BranchSyncIdentities stay in place. The existence check lets Down run
            // without error when the table is already gone.
            migrationBuilder.Sql("IF OBJECT_ID(N'[dbo].[BranchRestoreChecks]', N'U') IS NOT NULL DROP TABLE [dbo].[BranchRestoreChecks];");
        }
    }
}

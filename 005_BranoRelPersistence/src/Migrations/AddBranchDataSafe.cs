/*
 * Creates the branch backup registry and per-branch key tables in SQL Server through one raw SQL
 * batch run inside the migration transaction. Each table and its index sit inside a single
 * OBJECT_ID guard, so a rerun against a database that already has the table skips both. An index
 * missing from an existing table is not added. Down runs nothing, so rolling back leaves both
 * tables and their data in place.
 */
using System;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// Branch Data Safe: adds the branch backup registry
    /// (BranchDataSafeBackups — one row per DataSafe upload from a branch device) and the
    /// per-branch key store (BranchDataSafeKeys — one row per branch per key version). Idempotent.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261112120000_AddBranchDataSafe")]
    public class AddBranchDataSafe : Migration
    {
        /// <summary>
        /// Several NOT NULL columns have no default, such as TakenAtUtc, CreatedAtUtc, Status,
        /// Sha256 and DatabaseName, so every insert must supply them. Only the byte counts, the
        /// voucher count, KeyVersion (1) and IsDeleted fall back to defaults.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unique index on CompanyId, BranchId and Version has no IsDeleted filter, so a
            // soft-deleted key still holds its version: inserting version 2 again fails for a
            // branch that already has a deleted version 2 row.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[BranchDataSafeBackups]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BranchDataSafeBackups] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [CredentialId] uniqueidentifier NOT NULL,
        [DeviceName] nvarchar(200) NOT NULL,
        [TakenAtUtc] datetimeoffset NOT NULL,
        [Status] nvarchar(20) NOT NULL,
        [SizeBytes] bigint NOT NULL,
        [Sha256] nvarchar(64) NOT NULL,
        [DatabaseBytes] bigint NOT NULL CONSTRAINT [DF_BranchDataSafeBackups_DatabaseBytes] DEFAULT 0,
        [KeyVersion] int NOT NULL CONSTRAINT [DF_BranchDataSafeBackups_KeyVersion] DEFAULT 1,
        [DatabaseName] nvarchar(200) NOT NULL,
        [AppVersion] nvarchar(50) NULL,
        [Vouchers] int NOT NULL CONSTRAINT [DF_BranchDataSafeBackups_Vouchers] DEFAULT 0,
        [LastVoucherDate] date NULL,
        [ReceivedBytes] bigint NOT NULL CONSTRAINT [DF_BranchDataSafeBackups_Received] DEFAULT 0,
        [CompletedAtUtc] datetimeoffset NULL,
        [FailureReason] nvarchar(1000) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_BranchDataSafeBackups_IsDeleted] DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_BranchDataSafeBackups] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE NONCLUSTERED INDEX [IX_BranchDataSafeBackups_CompanyId_BranchId_Status_TakenAtUtc] ON [dbo].[BranchDataSafeBackups] ([CompanyId], [BranchId], [Status], [TakenAtUtc]);
END
IF OBJECT_ID(N'[dbo].[BranchDataSafeKeys]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BranchDataSafeKeys] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [Version] int NOT NULL,
        [KeyBase64] nvarchar(100) NOT NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_BranchDataSafeKeys_IsDeleted] DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_BranchDataSafeKeys] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_BranchDataSafeKeys_CompanyId_BranchId_Version] ON [dbo].[BranchDataSafeKeys] ([CompanyId], [BranchId], [Version]);
END
", suppressTransaction: false);
        }

        /// <summary>
        /// Reverting this migration runs no SQL, so the tables stay, and a later Up finds them and
        /// skips creation.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}

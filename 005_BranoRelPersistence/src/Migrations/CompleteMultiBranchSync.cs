/*
 * Extends the branch-sync schema with raw SQL guarded by OBJECT_ID, COL_LENGTH and sys.indexes
 * checks. It creates two tables and adds columns to SyncIngestionEnvelopes, BranchSyncCredentials
 * and InterBranchTransfers, plus one index. These ALTERs assume the tables from the multi-branch
 * migration already exist. Each guard makes its statement a no-op on rerun.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// Brings the branch-sync schema in line with the production-completion spec: a persisted branch identity,
    /// the HQ-side business inbox, envelope application tracking, heartbeat timestamp, the no-token credential
    /// column widening, and inter-branch dispatch/receipt voucher links. Every statement is idempotent.
    /// </summary>
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261023100000_CompleteMultiBranchSync")]
    public class CompleteMultiBranchSync : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unique index on BranchSyncIdentities.CompanyId allows at most one identity row
            // per company. ApplyAttempts is added as NOT NULL with a named default, so existing
            // envelope rows receive 0. The new envelope index and the token-clearing UPDATE run
            // through EXEC, so their text is compiled only when the guard passes.
            // SyncInboxVouchers.DocumentDate holds a date without a time. TotalAmount, as
            // decimal(18,2), allows 16 integer digits and 2 decimals.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[BranchSyncIdentities]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BranchSyncIdentities] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [BranchCode] nvarchar(50) NOT NULL,
        [BranchName] nvarchar(200) NOT NULL,
        [HqCompanyId] uniqueidentifier NOT NULL,
        [HqBaseUrl] nvarchar(500) NOT NULL,
        [CredentialId] uniqueidentifier NOT NULL,
        [IsActive] bit NOT NULL CONSTRAINT [DF_BranchSyncIdentities_IsActive] DEFAULT 1,
        [EnrolledAtUtc] datetimeoffset NOT NULL,
        [DisabledAtUtc] datetimeoffset NULL,
        CONSTRAINT [PK_BranchSyncIdentities] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_BranchSyncIdentities_CompanyId] ON [dbo].[BranchSyncIdentities] ([CompanyId]);
END;

IF OBJECT_ID(N'[dbo].[SyncInboxVouchers]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[SyncInboxVouchers] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [ReferenceNumber] nvarchar(100) NOT NULL,
        [Kind] nvarchar(30) NOT NULL,
        [ExternalId] uniqueidentifier NULL,
        [SourceName] nvarchar(200) NOT NULL,
        [DocumentDate] date NOT NULL,
        [Narration] nvarchar(1000) NULL,
        [LinesJson] nvarchar(max) NOT NULL,
        [TotalAmount] decimal(18,2) NOT NULL,
        [Status] int NOT NULL CONSTRAINT [DF_SyncInboxVouchers_Status] DEFAULT 0,
        [ImportedAtUtc] datetimeoffset NOT NULL,
        [CompletedAtUtc] datetimeoffset NULL,
        [ErpVoucherId] uniqueidentifier NULL,
        [ErpVoucherNumber] nvarchar(100) NULL,
        CONSTRAINT [PK_SyncInboxVouchers] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE NONCLUSTERED INDEX [IX_SyncInboxVouchers_CompanyId_Status_ReferenceNumber]
        ON [dbo].[SyncInboxVouchers] ([CompanyId], [Status], [ReferenceNumber]);
END;

IF COL_LENGTH(N'dbo.SyncIngestionEnvelopes', N'AppliedAtUtc') IS NULL
    ALTER TABLE [dbo].[SyncIngestionEnvelopes] ADD [AppliedAtUtc] datetimeoffset NULL;
IF COL_LENGTH(N'dbo.SyncIngestionEnvelopes', N'ApplyAttempts') IS NULL
    ALTER TABLE [dbo].[SyncIngestionEnvelopes] ADD [ApplyAttempts] int NOT NULL CONSTRAINT [DF_SyncIngestionEnvelopes_ApplyAttempts] DEFAULT 0;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'[dbo].[SyncIngestionEnvelopes]') AND name = N'IX_SyncIngestionEnvelopes_CompanyId_SourceBranchId_Status')
    EXEC(N'CREATE NONCLUSTERED INDEX [IX_SyncIngestionEnvelopes_CompanyId_SourceBranchId_Status] ON [dbo].[SyncIngestionEnvelopes] ([CompanyId], [SourceBranchId], [Status]);');

IF COL_LENGTH(N'dbo.BranchSyncCredentials', N'LastSeenAtUtc') IS NULL
    ALTER TABLE [dbo].[BranchSyncCredentials] ADD [LastSeenAtUtc] datetimeoffset NULL;

-- Old enrolment stored full JWTs in these columns (and a JWT is longer than 512 characters, so enrolment failed with
-- 'String or binary data would be truncated'). Tokens are no longer stored at all; widen the columns for safety and
-- clear any leftovers.
IF COL_LENGTH(N'dbo.BranchSyncCredentials', N'AccessToken') IS NOT NULL
    ALTER TABLE [dbo].[BranchSyncCredentials] ALTER COLUMN [AccessToken] nvarchar(max) NULL;
IF COL_LENGTH(N'dbo.BranchSyncCredentials', N'RefreshToken') IS NOT NULL
    EXEC(N'UPDATE [dbo].[BranchSyncCredentials] SET [AccessToken] = NULL, [RefreshToken] = NULL;');

IF COL_LENGTH(N'dbo.InterBranchTransfers', N'DispatchVoucherNumber') IS NULL
    ALTER TABLE [dbo].[InterBranchTransfers] ADD [DispatchVoucherNumber] nvarchar(100) NULL;
IF COL_LENGTH(N'dbo.InterBranchTransfers', N'ReceiptVoucherNumber') IS NULL
    ALTER TABLE [dbo].[InterBranchTransfers] ADD [ReceiptVoucherNumber] nvarchar(100) NULL;
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the two tables this migration creates, each only when present. Neither
            // table references the other, so their order does not matter.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[SyncInboxVouchers]', N'U') IS NOT NULL DROP TABLE [dbo].[SyncInboxVouchers];
IF OBJECT_ID(N'[dbo].[BranchSyncIdentities]', N'U') IS NOT NULL DROP TABLE [dbo].[BranchSyncIdentities];
");
        }
    }
}

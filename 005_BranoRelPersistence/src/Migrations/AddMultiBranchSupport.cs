/*
 * Adds multi-branch support to the schema in one raw SQL batch. It adds a nullable BranchId to
 * Vouchers, then creates the Branches table, three branch-owned tables (sites, sync credentials
 * and enrollment challenges), outbox and ingestion tables for sync events, master-data packages
 * with per-branch deliveries, and inter-branch transfers. Each step first checks for an existing
 * table, column or index, so Up can be rerun on a partly migrated database. Down reverses the
 * steps in dependency order. Branches declares a foreign key to Companies, so that table must
 * already exist when Up runs.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261021120000_AddMultiBranchSupport")]
    public class AddMultiBranchSupport : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Order matters here. Branches is created before the tables whose foreign keys point
            // to it, and MasterDistributionPackages is created before MasterBranchDeliveries. Each
            // table's indexes sit inside that table's IF block, so an already existing table keeps
            // whatever indexes it has. The filtered unique indexes ignore soft-deleted rows: once
            // a branch with code B01 has IsDeleted = 1, a new active B01 can be added to the same
            // company. The unique (SourceBranchId, SourceEventId) index stores each source event
            // at most once, and a repeated insert fails. Vouchers.BranchId gets no foreign key.
            migrationBuilder.Sql(@"
-- 1. Add BranchId to Vouchers if not present
IF NOT EXISTS (
    SELECT 1 FROM sys.columns 
    WHERE object_id = OBJECT_ID(N'[dbo].[Vouchers]') AND name = 'BranchId'
)
BEGIN
    ALTER TABLE [dbo].[Vouchers] ADD [BranchId] uniqueidentifier NULL;
END;

IF NOT EXISTS (
    SELECT 1 FROM sys.indexes 
    WHERE object_id = OBJECT_ID(N'[dbo].[Vouchers]') AND name = N'IX_Vouchers_BranchId'
)
BEGIN
    -- EXEC: the column may have been added a few lines up in this same batch, and a statement that names it
    -- would otherwise fail to compile (Invalid column name) before the ALTER TABLE ever runs.
    EXEC(N'CREATE NONCLUSTERED INDEX [IX_Vouchers_BranchId] ON [dbo].[Vouchers] ([BranchId]);');
END;

-- 2. Create Branches table
IF OBJECT_ID(N'[dbo].[Branches]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Branches] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchCode] nvarchar(50) NOT NULL,
        [BranchName] nvarchar(200) NOT NULL,
        [Address] nvarchar(500) NULL,
        [City] nvarchar(100) NULL,
        [State] nvarchar(100) NULL,
        [Pincode] nvarchar(20) NULL,
        [PhoneNumber] nvarchar(50) NULL,
        [Email] nvarchar(150) NULL,
        [Gstin] nvarchar(20) NULL,
        [IsHeadquarters] bit NOT NULL DEFAULT 0,
        [IsActive] bit NOT NULL DEFAULT 1,
        [ActivationStatus] int NOT NULL DEFAULT 1,
        [LastSyncAtUtc] datetimeoffset NULL,
        [SyncSchemaVersion] int NOT NULL DEFAULT 1,
        [InstallationId] uniqueidentifier NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_Branches] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_Branches_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );

    CREATE UNIQUE NONCLUSTERED INDEX [IX_Branches_CompanyId_BranchCode] 
        ON [dbo].[Branches] ([CompanyId], [BranchCode])
        WHERE [IsDeleted] = 0;

    CREATE NONCLUSTERED INDEX [IX_Branches_InstallationId] 
        ON [dbo].[Branches] ([InstallationId]) 
        WHERE [InstallationId] IS NOT NULL;
END;

-- 3. Create BranchSites table
IF OBJECT_ID(N'[dbo].[BranchSites]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BranchSites] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [SiteCode] nvarchar(50) NOT NULL,
        [SiteName] nvarchar(200) NOT NULL,
        [Description] nvarchar(500) NULL,
        [IsActive] bit NOT NULL DEFAULT 1,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_BranchSites] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_BranchSites_Branches_BranchId] FOREIGN KEY ([BranchId]) REFERENCES [dbo].[Branches] ([Id]) ON DELETE CASCADE
    );

    CREATE UNIQUE NONCLUSTERED INDEX [IX_BranchSites_BranchId_SiteCode] 
        ON [dbo].[BranchSites] ([BranchId], [SiteCode])
        WHERE [IsDeleted] = 0;
END;

-- 4. Create BranchSyncCredentials table
IF OBJECT_ID(N'[dbo].[BranchSyncCredentials]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BranchSyncCredentials] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [DeviceIdentifier] nvarchar(150) NOT NULL,
        [DeviceLabel] nvarchar(200) NOT NULL,
        [HashedSecret] nvarchar(256) NOT NULL,
        [AccessToken] nvarchar(512) NULL,
        [TokenExpiresAtUtc] datetimeoffset NULL,
        [RefreshToken] nvarchar(256) NULL,
        [RefreshTokenExpiresAtUtc] datetimeoffset NULL,
        [IsActive] bit NOT NULL DEFAULT 1,
        [RevokedAtUtc] datetimeoffset NULL,
        [RevocationReason] nvarchar(300) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_BranchSyncCredentials] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_BranchSyncCredentials_Branches_BranchId] FOREIGN KEY ([BranchId]) REFERENCES [dbo].[Branches] ([Id]) ON DELETE CASCADE
    );

    CREATE NONCLUSTERED INDEX [IX_BranchSyncCredentials_BranchId_DeviceIdentifier] 
        ON [dbo].[BranchSyncCredentials] ([BranchId], [DeviceIdentifier]);
END;

-- 5. Create BranchEnrollmentChallenges table
IF OBJECT_ID(N'[dbo].[BranchEnrollmentChallenges]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BranchEnrollmentChallenges] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [ChallengeCode] nvarchar(50) NOT NULL,
        [ExpiresAtUtc] datetimeoffset NOT NULL,
        [AttemptCount] int NOT NULL DEFAULT 0,
        [MaxAttempts] int NOT NULL DEFAULT 3,
        [IsClaimed] bit NOT NULL DEFAULT 0,
        [ClaimedAtUtc] datetimeoffset NULL,
        [ClaimedByDevice] nvarchar(150) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_BranchEnrollmentChallenges] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_BranchEnrollmentChallenges_Branches_BranchId] FOREIGN KEY ([BranchId]) REFERENCES [dbo].[Branches] ([Id]) ON DELETE CASCADE
    );

    CREATE NONCLUSTERED INDEX [IX_BranchEnrollmentChallenges_BranchId_ChallengeCode] 
        ON [dbo].[BranchEnrollmentChallenges] ([BranchId], [ChallengeCode]);
END;

-- 6. Create SyncOutboxEvents table
IF OBJECT_ID(N'[dbo].[SyncOutboxEvents]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[SyncOutboxEvents] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [SequenceNumber] bigint NOT NULL,
        [EntityType] nvarchar(100) NOT NULL,
        [EntityId] uniqueidentifier NOT NULL,
        [Operation] nvarchar(50) NOT NULL,
        [PayloadJson] nvarchar(max) NOT NULL,
        [ChecksumSha256] nvarchar(100) NOT NULL,
        [Status] int NOT NULL DEFAULT 0,
        [RetryCount] int NOT NULL DEFAULT 0,
        [LastAttemptAtUtc] datetimeoffset NULL,
        [LastErrorMessage] nvarchar(2000) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [AcknowledgedAtUtc] datetimeoffset NULL,
        CONSTRAINT [PK_SyncOutboxEvents] PRIMARY KEY CLUSTERED ([Id] ASC)
    );

    CREATE NONCLUSTERED INDEX [IX_SyncOutboxEvents_BranchId_Status_SequenceNumber] 
        ON [dbo].[SyncOutboxEvents] ([BranchId], [Status], [SequenceNumber]);

    CREATE NONCLUSTERED INDEX [IX_SyncOutboxEvents_BranchId_CreatedAtUtc] 
        ON [dbo].[SyncOutboxEvents] ([BranchId], [CreatedAtUtc]);
END;

-- 7. Create SyncIngestionEnvelopes table
IF OBJECT_ID(N'[dbo].[SyncIngestionEnvelopes]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[SyncIngestionEnvelopes] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [SourceBranchId] uniqueidentifier NOT NULL,
        [SourceEventId] uniqueidentifier NOT NULL,
        [ServerSequence] bigint NOT NULL,
        [EntityType] nvarchar(100) NOT NULL,
        [EntityId] uniqueidentifier NOT NULL,
        [Operation] nvarchar(50) NOT NULL,
        [PayloadJson] nvarchar(max) NOT NULL,
        [IngestedAtUtc] datetimeoffset NOT NULL,
        [Status] nvarchar(50) NOT NULL DEFAULT N'Committed',
        [ErrorMessage] nvarchar(2000) NULL,
        CONSTRAINT [PK_SyncIngestionEnvelopes] PRIMARY KEY CLUSTERED ([Id] ASC)
    );

    CREATE UNIQUE NONCLUSTERED INDEX [IX_SyncIngestionEnvelopes_SourceBranchId_SourceEventId] 
        ON [dbo].[SyncIngestionEnvelopes] ([SourceBranchId], [SourceEventId]);

    CREATE NONCLUSTERED INDEX [IX_SyncIngestionEnvelopes_CompanyId_ServerSequence] 
        ON [dbo].[SyncIngestionEnvelopes] ([CompanyId], [ServerSequence]);
END;

-- 8. Create MasterDistributionPackages table
IF OBJECT_ID(N'[dbo].[MasterDistributionPackages]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[MasterDistributionPackages] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [PackageNumber] bigint NOT NULL,
        [TargetBranchId] uniqueidentifier NULL,
        [Title] nvarchar(250) NOT NULL,
        [Status] int NOT NULL DEFAULT 0,
        [PublishedAtUtc] datetimeoffset NULL,
        [PayloadJson] nvarchar(max) NOT NULL,
        [ChecksumSha256] nvarchar(100) NOT NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_MasterDistributionPackages] PRIMARY KEY CLUSTERED ([Id] ASC)
    );

    CREATE UNIQUE NONCLUSTERED INDEX [IX_MasterDistributionPackages_CompanyId_PackageNumber] 
        ON [dbo].[MasterDistributionPackages] ([CompanyId], [PackageNumber]);

    CREATE NONCLUSTERED INDEX [IX_MasterDistributionPackages_CompanyId_TargetBranchId_Status] 
        ON [dbo].[MasterDistributionPackages] ([CompanyId], [TargetBranchId], [Status]);
END;

-- 9. Create MasterBranchDeliveries table
IF OBJECT_ID(N'[dbo].[MasterBranchDeliveries]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[MasterBranchDeliveries] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [PackageId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [Status] int NOT NULL DEFAULT 0,
        [DeliveredAtUtc] datetimeoffset NULL,
        [AcknowledgedAtUtc] datetimeoffset NULL,
        [ErrorMessage] nvarchar(2000) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_MasterBranchDeliveries] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_MasterBranchDeliveries_MasterDistributionPackages_PackageId] 
            FOREIGN KEY ([PackageId]) REFERENCES [dbo].[MasterDistributionPackages] ([Id]) ON DELETE CASCADE
    );

    CREATE UNIQUE NONCLUSTERED INDEX [IX_MasterBranchDeliveries_PackageId_BranchId] 
        ON [dbo].[MasterBranchDeliveries] ([PackageId], [BranchId]);

    CREATE NONCLUSTERED INDEX [IX_MasterBranchDeliveries_BranchId_Status] 
        ON [dbo].[MasterBranchDeliveries] ([BranchId], [Status]);
END;

-- 10. Create InterBranchTransfers table
IF OBJECT_ID(N'[dbo].[InterBranchTransfers]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[InterBranchTransfers] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [TransferNumber] nvarchar(100) NOT NULL,
        [SourceBranchId] uniqueidentifier NOT NULL,
        [DestinationBranchId] uniqueidentifier NOT NULL,
        [Status] int NOT NULL DEFAULT 0,
        [RequestedByUserId] uniqueidentifier NOT NULL,
        [ApprovedByUserId] uniqueidentifier NULL,
        [ApprovedAtUtc] datetimeoffset NULL,
        [DispatchedAtUtc] datetimeoffset NULL,
        [ReceivedAtUtc] datetimeoffset NULL,
        [ReconciledAtUtc] datetimeoffset NULL,
        [ItemsJson] nvarchar(max) NOT NULL,
        [Notes] nvarchar(1000) NULL,
        [DiscrepancyNotes] nvarchar(1000) NULL,
        [SourceVoucherId] uniqueidentifier NULL,
        [DestinationVoucherId] uniqueidentifier NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_InterBranchTransfers] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_InterBranchTransfers_Branches_SourceBranchId] 
            FOREIGN KEY ([SourceBranchId]) REFERENCES [dbo].[Branches] ([Id]),
        CONSTRAINT [FK_InterBranchTransfers_Branches_DestinationBranchId] 
            FOREIGN KEY ([DestinationBranchId]) REFERENCES [dbo].[Branches] ([Id])
    );

    CREATE UNIQUE NONCLUSTERED INDEX [IX_InterBranchTransfers_CompanyId_TransferNumber] 
        ON [dbo].[InterBranchTransfers] ([CompanyId], [TransferNumber]);

    CREATE NONCLUSTERED INDEX [IX_InterBranchTransfers_SourceBranchId_Status] 
        ON [dbo].[InterBranchTransfers] ([SourceBranchId], [Status]);

    CREATE NONCLUSTERED INDEX [IX_InterBranchTransfers_DestinationBranchId_Status] 
        ON [dbo].[InterBranchTransfers] ([DestinationBranchId], [Status]);
END;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run in reverse dependency order. Transfers, deliveries and the three
            // branch-owned tables go before the tables their foreign keys reference, because SQL
            // Server refuses to drop a referenced table. On Vouchers, the index is dropped before
            // the column, since a column used by an index cannot be dropped. Every drop is
            // guarded, so Down skips whatever is absent. Dropping Vouchers.BranchId discards any
            // branch assignments stored in it.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[InterBranchTransfers]', N'U') IS NOT NULL DROP TABLE [dbo].[InterBranchTransfers];
IF OBJECT_ID(N'[dbo].[MasterBranchDeliveries]', N'U') IS NOT NULL DROP TABLE [dbo].[MasterBranchDeliveries];
IF OBJECT_ID(N'[dbo].[MasterDistributionPackages]', N'U') IS NOT NULL DROP TABLE [dbo].[MasterDistributionPackages];
IF OBJECT_ID(N'[dbo].[SyncIngestionEnvelopes]', N'U') IS NOT NULL DROP TABLE [dbo].[SyncIngestionEnvelopes];
IF OBJECT_ID(N'[dbo].[SyncOutboxEvents]', N'U') IS NOT NULL DROP TABLE [dbo].[SyncOutboxEvents];
IF OBJECT_ID(N'[dbo].[BranchEnrollmentChallenges]', N'U') IS NOT NULL DROP TABLE [dbo].[BranchEnrollmentChallenges];
IF OBJECT_ID(N'[dbo].[BranchSyncCredentials]', N'U') IS NOT NULL DROP TABLE [dbo].[BranchSyncCredentials];
IF OBJECT_ID(N'[dbo].[BranchSites]', N'U') IS NOT NULL DROP TABLE [dbo].[BranchSites];
IF OBJECT_ID(N'[dbo].[Branches]', N'U') IS NOT NULL DROP TABLE [dbo].[Branches];
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'[dbo].[Vouchers]') AND name = N'IX_Vouchers_BranchId')
    DROP INDEX [IX_Vouchers_BranchId] ON [dbo].[Vouchers];
IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[Vouchers]') AND name = 'BranchId')
    ALTER TABLE [dbo].[Vouchers] DROP COLUMN [BranchId];
");
        }
    }
}

/*
 * Creates two per-company tables for market sync: MarketSyncConfigurations holds settings,
 * per-module switches and last-run status, and MarketSyncLogs holds one row per sync run. Up
 * issues a single SQL batch in which each CREATE TABLE and its indexes sit inside an IF NOT EXISTS
 * block on sys.tables. Existing tables are skipped, so Up can be applied to a database that
 * already has one or both of them. Down removes both tables with plain DropTable calls.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260914140000_AddMarketConnectSync")]
    public class AddMarketConnectSync : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The sys.tables check matches on name alone, in any schema. The unique index on
            // CompanyId allows at most one configuration row per company, and a second insert for
            // the same company fails. InboundApiKey gets a non-unique index for lookups by that
            // column. The log index on (CompanyId, StartTime) serves per-company queries ordered
            // or filtered by start time. The configuration table has audit and soft-delete
            // columns, and the log table has none. Both foreign keys cascade, so deleting a
            // Companies row removes that company's configuration and logs.
            migrationBuilder.Sql(
                """
                IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'MarketSyncConfigurations')
                BEGIN
                    CREATE TABLE [MarketSyncConfigurations] (
                        [Id] uniqueidentifier NOT NULL,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [MarketApiUrl] nvarchar(500) NOT NULL,
                        [MarketApiKey] nvarchar(500) NULL,
                        [InboundApiKey] nvarchar(200) NOT NULL,
                        [AutoSyncEnabled] bit NOT NULL,
                        [SyncIntervalMinutes] int NOT NULL,
                        [SyncCustomersEnabled] bit NOT NULL,
                        [SyncSalesmenAndTargetsEnabled] bit NOT NULL,
                        [SyncSalesOrdersEnabled] bit NOT NULL,
                        [SyncSalesInvoicesEnabled] bit NOT NULL,
                        [SyncPointsEnabled] bit NOT NULL,
                        [SyncItemMasterEnabled] bit NOT NULL,
                        [SyncPriceListsEnabled] bit NOT NULL,
                        [SyncItemDispatchTrackEnabled] bit NOT NULL,
                        [LastSyncTime] datetime2 NULL,
                        [LastSyncStatus] nvarchar(50) NULL,
                        [LastErrorMessage] nvarchar(4000) NULL,
                        [LastSyncDetailsJson] nvarchar(max) NULL,
                        [CreatedAtUtc] datetimeoffset NOT NULL,
                        [CreatedByUserId] uniqueidentifier NULL,
                        [LastModifiedAtUtc] datetimeoffset NULL,
                        [LastModifiedByUserId] uniqueidentifier NULL,
                        [IsDeleted] bit NOT NULL,
                        [DeletedAtUtc] datetimeoffset NULL,
                        [DeletedByUserId] uniqueidentifier NULL,
                        CONSTRAINT [PK_MarketSyncConfigurations] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_MarketSyncConfigurations_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE CASCADE
                    );
                    CREATE UNIQUE INDEX [IX_MarketSyncConfigurations_CompanyId] ON [MarketSyncConfigurations] ([CompanyId]);
                    CREATE INDEX [IX_MarketSyncConfigurations_InboundApiKey] ON [MarketSyncConfigurations] ([InboundApiKey]);
                END

                IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'MarketSyncLogs')
                BEGIN
                    CREATE TABLE [MarketSyncLogs] (
                        [Id] uniqueidentifier NOT NULL,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [TriggerType] nvarchar(50) NOT NULL,
                        [SyncModule] nvarchar(50) NOT NULL,
                        [Direction] nvarchar(50) NOT NULL,
                        [StartTime] datetime2 NOT NULL,
                        [EndTime] datetime2 NULL,
                        [Status] nvarchar(50) NOT NULL,
                        [RecordsProcessed] int NOT NULL,
                        [RecordsSucceeded] int NOT NULL,
                        [RecordsFailed] int NOT NULL,
                        [ErrorMessage] nvarchar(4000) NULL,
                        [DetailsJson] nvarchar(max) NULL,
                        CONSTRAINT [PK_MarketSyncLogs] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_MarketSyncLogs_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE CASCADE
                    );
                    CREATE INDEX [IX_MarketSyncLogs_CompanyId_StartTime] ON [MarketSyncLogs] ([CompanyId], [StartTime]);
                END
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Neither table references the other, and both point only at Companies, so these two
            // drops can run in either order.
            migrationBuilder.DropTable(name: "MarketSyncConfigurations");
            // DropTable emits an unconditional DROP TABLE, unlike the guarded creation in Up.
            migrationBuilder.DropTable(name: "MarketSyncLogs");
        }
    }
}

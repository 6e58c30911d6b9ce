/*
 * Creates the BranchDeviceStatuses table and its lookup index when the table is missing. The SQL
 * checks for the table first, so running Up against a database that already has the table changes
 * nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to ApplicationDbContext, and the Migration
    /// attribute gives the ID that EF Core records in its history table once Up succeeds.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261108130000_AddBranchDeviceStatuses")]
    /// <inheritdoc />
    public class AddBranchDeviceStatuses : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // OBJECT_ID with type N'U' returns NULL unless a user table of that name exists, so
            // the whole BEGIN...END block, index included, is skipped when the table is present,
            // whatever its columns. The three counters and OnHold have named defaults of 0, so an
            // INSERT that leaves them out still meets NOT NULL. The index on (CompanyId, BranchId)
            // is not unique, so one branch can hold several status rows.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'[dbo].[BranchDeviceStatuses]', N'U') IS NULL
                BEGIN
                    CREATE TABLE [dbo].[BranchDeviceStatuses] (
                        [Id] uniqueidentifier NOT NULL,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [BranchId] uniqueidentifier NOT NULL,
                        [AppVersion] nvarchar(50) NULL,
                        [MachineName] nvarchar(100) NULL,
                        [OsDescription] nvarchar(200) NULL,
                        [PendingToSend] int NOT NULL CONSTRAINT [DF_BranchDeviceStatuses_Pending] DEFAULT 0,
                        [FailedToSend] int NOT NULL CONSTRAINT [DF_BranchDeviceStatuses_Failed] DEFAULT 0,
                        [StoppedToSend] int NOT NULL CONSTRAINT [DF_BranchDeviceStatuses_Stopped] DEFAULT 0,
                        [OnHold] bit NOT NULL CONSTRAINT [DF_BranchDeviceStatuses_OnHold] DEFAULT 0,
                        [LastSentAtUtc] datetimeoffset NULL,
                        [LastProblem] nvarchar(1000) NULL,
                        [ReportedAtUtc] datetimeoffset NOT NULL,
                        CONSTRAINT [PK_BranchDeviceStatuses] PRIMARY KEY CLUSTERED ([Id] ASC)
                    );
                    CREATE NONCLUSTERED INDEX [IX_BranchDeviceStatuses_CompanyId_BranchId] ON [dbo].[BranchDeviceStatuses] ([CompanyId], [BranchId]);
                END
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

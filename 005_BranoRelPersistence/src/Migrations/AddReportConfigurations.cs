/*
 * Creates the ReportConfigurations table, which holds per-company settings keyed by a report key
 * with optional account and item group ids. Nothing runs if a table with that name already exists.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260926090000_AddReportConfigurations")]
    /// <inheritdoc />
    public partial class AddReportConfigurations : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unique index on CompanyId and ReportKey allows one row per report key per
            // company, soft-deleted rows included. The company foreign key cascades, so deleting a
            // company removes its configurations. AccountGroupId and ItemGroupId carry no foreign
            // key, so the database does not check that they point at existing rows. CreatedAtUtc
            // defaults to the current server time and IsDeleted to 0 when an insert omits them.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = N'ReportConfigurations')
BEGIN
    CREATE TABLE [dbo].[ReportConfigurations] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [ReportKey] NVARCHAR(100) NOT NULL,
        [AccountGroupId] UNIQUEIDENTIFIER NULL,
        [ItemGroupId] UNIQUEIDENTIFIER NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_ReportConfigurations_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_ReportConfigurations_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_ReportConfigurations] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_ReportConfigurations_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE CASCADE
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_ReportConfigurations_CompanyId_ReportKey] ON [dbo].[ReportConfigurations] ([CompanyId], [ReportKey]);
END
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

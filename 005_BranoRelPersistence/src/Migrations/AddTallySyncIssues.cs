/*
 * Creates the TallySyncIssues table, whose rows pair ERP voucher fields with Tally voucher fields
 * and add kind, status, description and resolution details for one company, plus two indexes for
 * lookups by company. Up sends the table and each index as separately guarded statements. Down
 * makes no change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261011100000_AddTallySyncIssues")]
    public class AddTallySyncIssues : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Kind and Status are stored as strings of up to 40 and 20 characters, not as ints.
            // Unlike the other tables these migrations create, this one has no audit or
            // soft-delete columns. AutoResolved, DetectedAtUtc and LastSeenAtUtc have no defaults,
            // so every insert must set them. VoucherId has no foreign key and is not checked
            // against any table. Deleting a company cascades to its rows.
            migrationBuilder.Sql("""
                IF OBJECT_ID(N'[dbo].[TallySyncIssues]', N'U') IS NULL
                BEGIN
                    CREATE TABLE [dbo].[TallySyncIssues] (
                        [Id] uniqueidentifier NOT NULL,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [Kind] nvarchar(40) NOT NULL,
                        [Status] nvarchar(20) NOT NULL,
                        [VoucherId] uniqueidentifier NULL,
                        [ErpVoucherType] nvarchar(100) NULL,
                        [ErpVoucherNumber] nvarchar(50) NULL,
                        [ErpVoucherDate] date NULL,
                        [ErpAmount] decimal(18,2) NULL,
                        [TallyVoucherType] nvarchar(100) NULL,
                        [TallyVoucherNumber] nvarchar(50) NULL,
                        [TallyGuid] nvarchar(100) NULL,
                        [TallyAmount] decimal(18,2) NULL,
                        [Description] nvarchar(1000) NOT NULL,
                        [Resolution] nvarchar(500) NULL,
                        [AutoResolved] bit NOT NULL,
                        [DetectedAtUtc] datetimeoffset NOT NULL,
                        [LastSeenAtUtc] datetimeoffset NOT NULL,
                        [ResolvedAtUtc] datetimeoffset NULL,
                        [ResolvedByUserId] uniqueidentifier NULL,
                        CONSTRAINT [PK_TallySyncIssues] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_TallySyncIssues_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]) ON DELETE CASCADE
                    );
                END
                """);

            // Each index has its own check outside the table's BEGIN block, so a table that
            // already existed still gets any index it lacks.
            migrationBuilder.Sql("""
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TallySyncIssues_CompanyId_Status_Kind' AND object_id = OBJECT_ID(N'[dbo].[TallySyncIssues]'))
                    CREATE INDEX [IX_TallySyncIssues_CompanyId_Status_Kind] ON [dbo].[TallySyncIssues] ([CompanyId], [Status], [Kind]);
                """);

            migrationBuilder.Sql("""
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TallySyncIssues_CompanyId_VoucherId' AND object_id = OBJECT_ID(N'[dbo].[TallySyncIssues]'))
                    CREATE INDEX [IX_TallySyncIssues_CompanyId_VoucherId] ON [dbo].[TallySyncIssues] ([CompanyId], [VoucherId]);
                """);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

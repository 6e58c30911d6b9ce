/*
 * Creates VoucherQuotations, a one-to-one extension of a voucher that holds quotation presentation
 * settings and the quoted lines as JSON text, then adds its indexes. The index batch re-checks
 * that the table exists before adding anything.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261027180000_AddVoucherQuotations")]
    public class AddVoucherQuotations : Migration
    {
        /// <summary>
        /// LinesJson defaults to '[]', so a row inserted without lines holds valid empty JSON
        /// rather than an empty string. GlobalMarginPercent is DECIMAL(9,4), which allows values up
        /// to 99999.9999 with four decimals, and defaults to 0. DocumentTitle defaults to
        /// 'Quotation' within 30 characters, and PrintMode defaults to 'ItemWise'.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Idempotent — skip if table already exists or FK tables missing.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[VoucherQuotations]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Vouchers]', N'U') IS NOT NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[VoucherQuotations] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [VoucherId] UNIQUEIDENTIFIER NOT NULL,
        [GlobalMarginPercent] DECIMAL(9,4) NOT NULL CONSTRAINT [DF_VoucherQuotations_GlobalMarginPercent] DEFAULT (0),
        [ValidUntil] DATE NULL,
        [DocumentTitle] NVARCHAR(30) NOT NULL CONSTRAINT [DF_VoucherQuotations_DocumentTitle] DEFAULT (N'Quotation'),
        [PrintMode] NVARCHAR(20) NOT NULL CONSTRAINT [DF_VoucherQuotations_PrintMode] DEFAULT (N'ItemWise'),
        [TermsAndConditions] NVARCHAR(4000) NULL,
        [BankDetails] NVARCHAR(2000) NULL,
        [HiddenColumnsJson] NVARCHAR(500) NULL,
        [LinesJson] NVARCHAR(MAX) NOT NULL CONSTRAINT [DF_VoucherQuotations_LinesJson] DEFAULT (N'[]'),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_VoucherQuotations_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_VoucherQuotations_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_VoucherQuotations] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_VoucherQuotations_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]),
        CONSTRAINT [FK_VoucherQuotations_Vouchers_VoucherId] FOREIGN KEY ([VoucherId]) REFERENCES [dbo].[Vouchers] ([Id])
    );
END
");

            // The unique index on VoucherId allows one quotation row per voucher, soft-deleted
            // rows included, so a second insert for the same voucher fails with a duplicate key
            // error. The CompanyId index is not unique.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[VoucherQuotations]', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VoucherQuotations_VoucherId' AND object_id = OBJECT_ID(N'[dbo].[VoucherQuotations]'))
        CREATE UNIQUE NONCLUSTERED INDEX [IX_VoucherQuotations_VoucherId] ON [dbo].[VoucherQuotations] ([VoucherId]);
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VoucherQuotations_CompanyId' AND object_id = OBJECT_ID(N'[dbo].[VoucherQuotations]'))
        CREATE NONCLUSTERED INDEX [IX_VoucherQuotations_CompanyId] ON [dbo].[VoucherQuotations] ([CompanyId]);
END
");
        }

        /// <summary>
        /// Down issues no statements, so the table and its indexes remain after a rollback.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

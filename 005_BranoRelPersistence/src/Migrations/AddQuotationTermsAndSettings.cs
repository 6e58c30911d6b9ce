/*
 * Adds a subject and greeting to quotations, a per-company bank of reusable terms templates, and a
 * per-company quotation settings row, guarding each step so a rerun changes nothing already
 * present. The settings' default subject and greeting use the same lengths as the new
 * VoucherQuotations columns, 300 and 1500. A default copied into a quotation therefore always
 * fits.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// Its migration id sorts after AddVoucherQuotations's, so EF applies that migration first and
    /// VoucherQuotations normally exists before the ALTERs below run.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261029100000_AddQuotationTermsAndSettings")]
    public class AddQuotationTermsAndSettings : Migration
    {
        /// <summary>
        /// COL_LENGTH also returns NULL when the table itself is absent, so the OBJECT_ID test is
        /// what keeps ALTER TABLE from running against a missing VoucherQuotations. The new columns
        /// are nullable, so existing quotations simply read NULL.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Add quotation Subject/Greeting to VoucherQuotations.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.VoucherQuotations', N'Subject') IS NULL AND OBJECT_ID(N'[dbo].[VoucherQuotations]', N'U') IS NOT NULL
    ALTER TABLE [dbo].[VoucherQuotations] ADD [Subject] NVARCHAR(300) NULL;
IF COL_LENGTH(N'dbo.VoucherQuotations', N'Greeting') IS NULL AND OBJECT_ID(N'[dbo].[VoucherQuotations]', N'U') IS NOT NULL
    ALTER TABLE [dbo].[VoucherQuotations] ADD [Greeting] NVARCHAR(1500) NULL;
");

            // Template bank — QuotationTermTemplate table.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[QuotationTermTemplates]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[QuotationTermTemplates] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [Title] NVARCHAR(100) NOT NULL,
        [Body] NVARCHAR(4000) NOT NULL,
        [IsDefault] BIT NOT NULL CONSTRAINT [DF_QuotationTermTemplates_IsDefault] DEFAULT (0),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_QuotationTermTemplates_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_QuotationTermTemplates_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_QuotationTermTemplates] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_QuotationTermTemplates_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
");

            // Quotation defaults — QuotationSetting table (one row per company).
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[QuotationSettings]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[QuotationSettings] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [DefaultValidityDays] INT NOT NULL CONSTRAINT [DF_QuotationSettings_DefaultValidityDays] DEFAULT (15),
        [DefaultSubject] NVARCHAR(300) NULL,
        [DefaultGreeting] NVARCHAR(1500) NULL,
        [DefaultBankLedgerId] UNIQUEIDENTIFIER NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_QuotationSettings_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_QuotationSettings_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_QuotationSettings] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_QuotationSettings_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
END
");

            // The unique index on QuotationSettings.CompanyId is what limits that table to one row
            // per company; because it is unfiltered, a soft-deleted row still holds the slot. The
            // QuotationTermTemplates index is not unique, and nothing in the schema limits
            // IsDefault to one template per company.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[QuotationTermTemplates]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_QuotationTermTemplates_CompanyId' AND object_id = OBJECT_ID(N'[dbo].[QuotationTermTemplates]'))
    CREATE NONCLUSTERED INDEX [IX_QuotationTermTemplates_CompanyId] ON [dbo].[QuotationTermTemplates] ([CompanyId]);
IF OBJECT_ID(N'[dbo].[QuotationSettings]', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_QuotationSettings_CompanyId' AND object_id = OBJECT_ID(N'[dbo].[QuotationSettings]'))
    CREATE UNIQUE NONCLUSTERED INDEX [IX_QuotationSettings_CompanyId] ON [dbo].[QuotationSettings] ([CompanyId]);
");
        }

        /// <summary>
        /// Down issues no statements, so rolling back keeps the new columns, tables and indexes.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

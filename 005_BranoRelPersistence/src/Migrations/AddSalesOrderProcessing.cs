/*
 * Runs two independent guarded SQL batches: one adds a nullable ConvertedToInvoiceVoucherId column
 * to Vouchers, and the other creates PartyOrderSettings with one row per company. Because each
 * batch checks for itself, either part is skipped on its own when it is already present.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations;

/// <summary>Sales order (ORD) voucher: Party Order Conversion settings and Voucher.ConvertedToInvoiceVoucherId.</summary>
[DbContext(typeof(ApplicationDbContext))]
[Migration("20260928130000_AddSalesOrderProcessing")]
public class AddSalesOrderProcessing : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is added without a foreign key or index, so the database does not check that
        // the id refers to an existing voucher.
        migrationBuilder.Sql(@"
IF COL_LENGTH('Vouchers', 'ConvertedToInvoiceVoucherId') IS NULL
BEGIN
    ALTER TABLE [dbo].[Vouchers] ADD [ConvertedToInvoiceVoucherId] UNIQUEIDENTIFIER NULL;
END
");
        // StrictCreditLimitEnforcement defaults to 0 (off). The unique CompanyId index allows one
        // settings row per company, soft-deleted rows included.
        migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = N'PartyOrderSettings')
BEGIN
    CREATE TABLE [dbo].[PartyOrderSettings] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [StrictCreditLimitEnforcement] BIT NOT NULL CONSTRAINT [DF_PartyOrderSettings_StrictCreditLimitEnforcement] DEFAULT (0),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_PartyOrderSettings_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_PartyOrderSettings_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_PartyOrderSettings] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_PartyOrderSettings_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE NO ACTION
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_PartyOrderSettings_CompanyId] ON [dbo].[PartyOrderSettings] ([CompanyId]);
END
");
    }

    /// <summary>
    /// Down is empty, so both the column and the table survive a rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) { }
}

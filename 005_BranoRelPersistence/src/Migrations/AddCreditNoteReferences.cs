/*
 * Creates the CreditNoteReferences table when it is missing and drops it on Down. The table has no
 * foreign keys, so the database checks none of its ids against other tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261123140000_AddCreditNoteReferences")]
    public class AddCreditNoteReferences : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unique index on VoucherId allows one reference row per voucher. The other two
            // indexes serve lookups within a company by source invoice, and by Kind together with
            // ledger. CreatedAtUtc is datetime2 with no default, so each insert must supply it.
            // The source invoice, party ledger and customer fields may be null.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[CreditNoteReferences]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[CreditNoteReferences] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [Kind] int NOT NULL,
        [VoucherId] uniqueidentifier NOT NULL,
        [LedgerId] uniqueidentifier NOT NULL,
        [SourceInvoiceVoucherId] uniqueidentifier NULL,
        [PartyLedgerId] uniqueidentifier NULL,
        [CustomerName] nvarchar(150) NULL,
        [CustomerPhone] nvarchar(20) NULL,
        [IsRedeemable] bit NOT NULL,
        [CreatedAtUtc] datetime2 NOT NULL,
        CONSTRAINT [PK_CreditNoteReferences] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_CreditNoteReferences_VoucherId] ON [dbo].[CreditNoteReferences] ([VoucherId]);
    CREATE NONCLUSTERED INDEX [IX_CreditNoteReferences_CompanyId_SourceInvoiceVoucherId] ON [dbo].[CreditNoteReferences] ([CompanyId], [SourceInvoiceVoucherId]);
    CREATE NONCLUSTERED INDEX [IX_CreditNoteReferences_CompanyId_Kind_LedgerId] ON [dbo].[CreditNoteReferences] ([CompanyId], [Kind], [LedgerId]);
END
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"IF OBJECT_ID(N'[dbo].[CreditNoteReferences]', N'U') IS NOT NULL DROP TABLE [dbo].[CreditNoteReferences];");
        }
    }
}

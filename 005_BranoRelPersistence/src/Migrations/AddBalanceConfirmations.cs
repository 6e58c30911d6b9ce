/*
 * Creates the BalanceConfirmations table through raw SQL, but only when the table is still missing
 * and both Companies and Ledgers already exist, so that its two foreign keys have targets. When
 * either condition fails, Up does nothing and the migration still counts as applied. Down drops
 * the table if it is present. CreatedAtUtc and IsDeleted have database defaults, so an insert that
 * leaves them out gets the current server time and 0.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    /// <summary>Balance confirmations, an audit trail of what a ledger's balance was said to be at a given date and whether the party agreed. Indexed on [Company, Ledger, AsOfDate] and on Ledger.</summary>
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261122140000_AddBalanceConfirmations")]
    public class AddBalanceConfirmations : Migration
    {
        /// <summary>
        /// Each row records a Balance with its BalanceType at AsOfDate, plus a Status. The party's
        /// own figure and type sit beside it as nullable columns. The composite index serves
        /// lookups by company and ledger narrowed by date, and the LedgerId index serves lookups by
        /// ledger alone.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[BalanceConfirmations]', N'U') IS NULL
   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL AND OBJECT_ID(N'[dbo].[Ledgers]', N'U') IS NOT NULL
BEGIN
    CREATE TABLE [dbo].[BalanceConfirmations] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [LedgerId] UNIQUEIDENTIFIER NOT NULL,
        [VoucherId] UNIQUEIDENTIFIER NULL,
        [AsOfDate] DATE NOT NULL,
        [Balance] DECIMAL(18,2) NOT NULL,
        [BalanceType] INT NOT NULL,
        [Status] INT NOT NULL,
        [PartyBalance] DECIMAL(18,2) NULL,
        [PartyBalanceType] INT NULL,
        [Method] NVARCHAR(40) NOT NULL,
        [ConfirmedBy] NVARCHAR(150) NULL,
        [ReceivedOn] DATE NOT NULL,
        [Note] NVARCHAR(500) NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_BalanceConfirmations_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_BalanceConfirmations_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_BalanceConfirmations] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_BalanceConfirmations_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]),
        CONSTRAINT [FK_BalanceConfirmations_Ledgers_LedgerId] FOREIGN KEY ([LedgerId]) REFERENCES [dbo].[Ledgers] ([Id])
    );
    CREATE NONCLUSTERED INDEX [IX_BalanceConfirmations_CompanyId_LedgerId_AsOfDate] ON [dbo].[BalanceConfirmations] ([CompanyId], [LedgerId], [AsOfDate]);
    CREATE NONCLUSTERED INDEX [IX_BalanceConfirmations_LedgerId] ON [dbo].[BalanceConfirmations] ([LedgerId]);
END
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes its indexes and foreign keys with it. The guard lets Down
            // run even when Up skipped creation.
            migrationBuilder.Sql(@"IF OBJECT_ID(N'[dbo].[BalanceConfirmations]', N'U') IS NOT NULL DROP TABLE [dbo].[BalanceConfirmations];");
        }
    }
}

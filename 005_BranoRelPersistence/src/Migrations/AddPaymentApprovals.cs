/*
 * Creates the two tables behind the payment approval workflow: one settings row per company, and a
 * queue of payment proposals that link to ledgers and optionally to a voucher. Up uses raw SQL
 * with sys.tables checks, so each table is created only when it is absent. Down drops both tables
 * through the migration builder. Neither table has column defaults, so every insert must supply
 * Id, IsDeleted, CreatedAtUtc and the other NOT NULL values itself.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    /// <summary>Payment Approval workflow: per-company flag + proposal queue (Admin approve/reject before posting Payment vouchers).</summary>
    [DbContext(typeof(Context.ApplicationDbContext))]
    [Migration("20260929140000_AddPaymentApprovals")]
    public class AddPaymentApprovals : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each table has its own guard, so a database that already holds one of them gets only
            // the other created. The unique CompanyId index allows at most one settings row per
            // company, and soft-deleted rows still count because IsDeleted is not in the index.
            // PostedVoucherId is nullable, so a proposal can exist with no voucher. The
            // (CompanyId, Status) index serves lookups by company and status.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'PaymentApprovalSettings')
BEGIN
    CREATE TABLE [PaymentApprovalSettings] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [IsEnabled] bit NOT NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_PaymentApprovalSettings] PRIMARY KEY ([Id]),
        CONSTRAINT [FK_PaymentApprovalSettings_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE NO ACTION
    );
    CREATE UNIQUE INDEX [IX_PaymentApprovalSettings_CompanyId] ON [PaymentApprovalSettings] ([CompanyId]);
END

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'PaymentProposals')
BEGIN
    CREATE TABLE [PaymentProposals] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [PartyLedgerId] uniqueidentifier NOT NULL,
        [PayFromLedgerId] uniqueidentifier NOT NULL,
        [Amount] decimal(18,2) NOT NULL,
        [ProposedPaymentDate] date NOT NULL,
        [Narration] nvarchar(1000) NULL,
        [Status] int NOT NULL,
        [ProposedByUserId] uniqueidentifier NOT NULL,
        [ProposedByUserName] nvarchar(200) NOT NULL,
        [ProposedAtUtc] datetimeoffset NOT NULL,
        [ActionedByUserId] uniqueidentifier NULL,
        [ActionedByUserName] nvarchar(200) NULL,
        [ActionedAtUtc] datetimeoffset NULL,
        [DecisionRemarks] nvarchar(1000) NULL,
        [PostedVoucherId] uniqueidentifier NULL,
        [PostedVoucherNumber] nvarchar(50) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_PaymentProposals] PRIMARY KEY ([Id]),
        CONSTRAINT [FK_PaymentProposals_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE NO ACTION,
        CONSTRAINT [FK_PaymentProposals_Ledgers_PartyLedgerId] FOREIGN KEY ([PartyLedgerId]) REFERENCES [Ledgers] ([Id]) ON DELETE NO ACTION,
        CONSTRAINT [FK_PaymentProposals_Ledgers_PayFromLedgerId] FOREIGN KEY ([PayFromLedgerId]) REFERENCES [Ledgers] ([Id]) ON DELETE NO ACTION,
        CONSTRAINT [FK_PaymentProposals_Vouchers_PostedVoucherId] FOREIGN KEY ([PostedVoucherId]) REFERENCES [Vouchers] ([Id]) ON DELETE NO ACTION
    );
    CREATE INDEX [IX_PaymentProposals_CompanyId_Status] ON [PaymentProposals] ([CompanyId], [Status]);
    CREATE INDEX [IX_PaymentProposals_PartyLedgerId] ON [PaymentProposals] ([PartyLedgerId]);
    CREATE INDEX [IX_PaymentProposals_PayFromLedgerId] ON [PaymentProposals] ([PayFromLedgerId]);
    CREATE INDEX [IX_PaymentProposals_PostedVoucherId] ON [PaymentProposals] ([PostedVoucherId]);
END
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Unlike Up, these drops have no existence check, so both tables must exist when Down
            // runs, and every proposal and setting row is deleted with them.
            migrationBuilder.DropTable(name: "PaymentProposals");
            migrationBuilder.DropTable(name: "PaymentApprovalSettings");
        }
    }
}

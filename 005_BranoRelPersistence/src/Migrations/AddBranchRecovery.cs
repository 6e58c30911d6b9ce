/*
 * Creates and removes the BranchRecoveryAuthorizations table with raw SQL. Both steps are guarded
 * by an OBJECT_ID check, so each is a no-op when the table already exists or is already gone. The
 * table declares no foreign keys, and Status is stored as text of up to 20 characters.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// Local-first restore authorisation: one row per admin-approved recovery window.
    /// </summary>
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261024090000_AddBranchRecovery")]
    public class AddBranchRecovery : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is created inside the same IF block as the table, so an existing table is
            // skipped whole, indexes included. Its CompanyId, BranchId, Status order lets a
            // company-and-branch lookup, optionally narrowed by status, seek the index.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[BranchRecoveryAuthorizations]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BranchRecoveryAuthorizations] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [Reason] nvarchar(500) NOT NULL,
        [AuthorizedByUserId] uniqueidentifier NOT NULL,
        [AuthorizedByName] nvarchar(200) NOT NULL,
        [AuthorizedAtUtc] datetimeoffset NOT NULL,
        [ExpiresAtUtc] datetimeoffset NOT NULL,
        [Status] nvarchar(20) NOT NULL,
        [StartedByCredentialId] uniqueidentifier NULL,
        [StartedOnDevice] nvarchar(200) NULL,
        [StartedAtUtc] datetimeoffset NULL,
        [FinishedAtUtc] datetimeoffset NULL,
        [RecoveredVouchers] int NULL,
        [NotRecoveredVouchers] int NULL,
        [ResultSummary] nvarchar(4000) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_BranchRecoveryAuthorizations_IsDeleted] DEFAULT 0,
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_BranchRecoveryAuthorizations] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE NONCLUSTERED INDEX [IX_BranchRecoveryAuthorizations_CompanyId_BranchId_Status]
        ON [dbo].[BranchRecoveryAuthorizations] ([CompanyId], [BranchId], [Status]);
END;
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its index and the named IsDeleted default
            // constraint.
            migrationBuilder.Sql(@"IF OBJECT_ID(N'[dbo].[BranchRecoveryAuthorizations]', N'U') IS NOT NULL DROP TABLE [dbo].[BranchRecoveryAuthorizations];");
        }
    }
}

/*
 * Adds a PolicyJson text column to Branches and BranchSyncIdentities and creates the
 * UserBranchAccess table, which links a user to a branch within a company. Every change is guarded
 * by an existence check, so objects that already exist are skipped.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261109090000_AddBranchPolicyAndUserBranchAccess")]
    /// <inheritdoc />
    public class AddBranchPolicyAndUserBranchAccess : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unique index on (CompanyId, UserId, BranchId) allows one row per user and branch
            // in a company. A second insert of the same three IDs fails with a duplicate-key error
            // instead of adding a row. PolicyJson is nullable, so existing branch rows get NULL.
            migrationBuilder.Sql(
                """
                IF COL_LENGTH(N'dbo.Branches', N'PolicyJson') IS NULL
                    ALTER TABLE [dbo].[Branches] ADD [PolicyJson] nvarchar(4000) NULL;
                IF COL_LENGTH(N'dbo.BranchSyncIdentities', N'PolicyJson') IS NULL
                    ALTER TABLE [dbo].[BranchSyncIdentities] ADD [PolicyJson] nvarchar(4000) NULL;
                IF OBJECT_ID(N'[dbo].[UserBranchAccess]', N'U') IS NULL
                BEGIN
                    CREATE TABLE [dbo].[UserBranchAccess] (
                        [Id] uniqueidentifier NOT NULL,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [UserId] uniqueidentifier NOT NULL,
                        [BranchId] uniqueidentifier NOT NULL,
                        CONSTRAINT [PK_UserBranchAccess] PRIMARY KEY CLUSTERED ([Id] ASC)
                    );
                    CREATE UNIQUE NONCLUSTERED INDEX [IX_UserBranchAccess_CompanyId_UserId_BranchId] ON [dbo].[UserBranchAccess] ([CompanyId], [UserId], [BranchId]);
                END
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

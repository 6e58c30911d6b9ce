/*
 * Creates the BranchLogins and HqManagedUsers tables, each behind its own existence check, so
 * either can be created when the other already exists. Down drops them in reverse order. Neither
 * table has foreign keys, so the database does not check the ids they store against any other
 * table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    /// <summary>Branch logins and HQ-managed users: adds their two tables.</summary>
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261123100000_AddBranchLoginsAndHqManagedUsers")]
    public class AddBranchLoginsAndHqManagedUsers : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unique index allows one BranchLogins row per user per branch of a company, so a
            // second insert with the same three ids fails. In HqManagedUsers each HqUserId maps to
            // at most one row per company. The LocalUserId index is not unique, so one local user
            // can stand behind several HQ users.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[BranchLogins]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[BranchLogins] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NOT NULL,
        [UserId] uniqueidentifier NOT NULL,
        [RoleId] uniqueidentifier NOT NULL,
        CONSTRAINT [PK_BranchLogins] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_BranchLogins_CompanyId_BranchId_UserId] ON [dbo].[BranchLogins] ([CompanyId], [BranchId], [UserId]);
    CREATE NONCLUSTERED INDEX [IX_BranchLogins_UserId] ON [dbo].[BranchLogins] ([UserId]);
END
IF OBJECT_ID(N'[dbo].[HqManagedUsers]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[HqManagedUsers] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [HqUserId] uniqueidentifier NOT NULL,
        [LocalUserId] uniqueidentifier NOT NULL,
        CONSTRAINT [PK_HqManagedUsers] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_HqManagedUsers_CompanyId_HqUserId] ON [dbo].[HqManagedUsers] ([CompanyId], [HqUserId]);
    CREATE NONCLUSTERED INDEX [IX_HqManagedUsers_LocalUserId] ON [dbo].[HqManagedUsers] ([LocalUserId]);
END
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop is guarded, so Down also succeeds after an Up that created only one table.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[HqManagedUsers]', N'U') IS NOT NULL DROP TABLE [dbo].[HqManagedUsers];
IF OBJECT_ID(N'[dbo].[BranchLogins]', N'U') IS NOT NULL DROP TABLE [dbo].[BranchLogins];
");
        }
    }
}

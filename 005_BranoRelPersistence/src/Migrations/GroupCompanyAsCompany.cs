/*
 * Replaces the separate group-company model with Companies rows flagged IsGroup. Up drops the old
 * membership table, drops GroupCompanies, and removes two group-report permission keys from
 * RolePermissions. It then adds the IsGroup flag and recreates the membership table with both
 * foreign keys pointing at Companies. The old membership table has to be dropped before
 * GroupCompanies, because its foreign key to GroupCompanies would block that drop. Membership rows
 * from the old tables are not carried over.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Diagnostics;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261017090000_GroupCompanyAsCompany")]
    public partial class GroupCompanyAsCompany : Migration
    {
        /// <summary>
        /// GroupCompanyMembers is dropped only while its old foreign key to GroupCompanies still
        /// exists. A table already in the new shape is kept on a rerun.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Refactor Group Companies to become real Companies with IsGroup=true.
            // Drops the standalone GroupCompanies table; membership table now keys off Companies.

            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[GroupCompanyMembers]', N'U') IS NOT NULL
   AND EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_GroupCompanyMembers_GroupCompanies_GroupCompanyId')
    DROP TABLE [dbo].[GroupCompanyMembers];
", suppressTransaction: false);

            // This runs after the membership table is gone, so no foreign key from that table
            // still refers to GroupCompanies.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[GroupCompanies]', N'U') IS NOT NULL
    DROP TABLE [dbo].[GroupCompanies];
", suppressTransaction: false);

            // Removed in-app permissions: revoke any rows that referenced them.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[RolePermissions]', N'U') IS NOT NULL
    DELETE FROM [dbo].[RolePermissions] WHERE [PermissionKey] IN (N'GroupReports.View', N'GroupReports.Manage');
", suppressTransaction: false);

            // Existing companies receive IsGroup = 0 through the default, so none of them becomes
            // a group.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Companies', N'IsGroup') IS NULL
    ALTER TABLE [dbo].[Companies] ADD [IsGroup] bit NOT NULL CONSTRAINT [DF_Companies_IsGroup] DEFAULT (0);
", suppressTransaction: false);

            // Only the group side cascades. Deleting a group company removes its membership rows.
            // Deleting a company that is listed as a member is refused while any membership row
            // still refers to it.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[GroupCompanyMembers]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[GroupCompanyMembers] (
        [Id] uniqueidentifier NOT NULL,
        [GroupCompanyId] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [SortOrder] int NOT NULL,
        CONSTRAINT [PK_GroupCompanyMembers] PRIMARY KEY ([Id]),
        CONSTRAINT [FK_GroupCompanyMembers_Companies_GroupCompanyId] FOREIGN KEY ([GroupCompanyId]) REFERENCES [dbo].[Companies] ([Id]) ON DELETE CASCADE,
        CONSTRAINT [FK_GroupCompanyMembers_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]) ON DELETE NO ACTION
    );
END
", suppressTransaction: false);

            // The unique pair stops a company from being listed twice in the same group. It does
            // not stop a company from belonging to several groups.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_GroupCompanyMembers_GroupCompanyId_CompanyId' AND object_id = OBJECT_ID(N'[dbo].[GroupCompanyMembers]'))
    CREATE UNIQUE INDEX [IX_GroupCompanyMembers_GroupCompanyId_CompanyId] ON [dbo].[GroupCompanyMembers] ([GroupCompanyId], [CompanyId]);
", suppressTransaction: false);

            // This non-unique index serves lookups by member company, which the composite index
            // leading with GroupCompanyId cannot serve.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_GroupCompanyMembers_CompanyId' AND object_id = OBJECT_ID(N'[dbo].[GroupCompanyMembers]'))
    CREATE INDEX [IX_GroupCompanyMembers_CompanyId] ON [dbo].[GroupCompanyMembers] ([CompanyId]);
", suppressTransaction: false);
        }

        /// <summary>
        /// Down is empty, so the dropped tables and deleted permission rows are not restored.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}

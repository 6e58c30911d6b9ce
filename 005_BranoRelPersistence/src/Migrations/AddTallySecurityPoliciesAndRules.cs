/*
 * Extends Roles with eight bit permission columns, each with a named default, and adds a
 * RoleSecurityRules child table. Each Up statement checks COL_LENGTH or OBJECT_ID before acting,
 * so Up skips anything that already exists and can be rerun. Down drops the child table and then
 * the columns.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(ApplicationDbContext))]
[Migration("20260914120000_AddTallySecurityPoliciesAndRules")]
public class AddTallySecurityPoliciesAndRules : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // COL_LENGTH returns NULL when the column is absent. Because the column is NOT NULL with a
        // default, SQL Server fills every existing role with 1 when adding it.
        migrationBuilder.Sql(
            "IF COL_LENGTH(N'dbo.Roles', N'AllowSaveReportViews') IS NULL " +
            "ALTER TABLE [dbo].[Roles] ADD [AllowSaveReportViews] bit NOT NULL CONSTRAINT [DF_Roles_AllowSaveReportViews] DEFAULT (1);");
        // Also defaults to 1, so existing roles start with this permission granted.
        migrationBuilder.Sql(
            "IF COL_LENGTH(N'dbo.Roles', N'AllowDeleteReportViews') IS NULL " +
            "ALTER TABLE [dbo].[Roles] ADD [AllowDeleteReportViews] bit NOT NULL CONSTRAINT [DF_Roles_AllowDeleteReportViews] DEFAULT (1);");
        // This and the following columns default to 0, so existing roles start with them off.
        migrationBuilder.Sql(
            "IF COL_LENGTH(N'dbo.Roles', N'AllowManageWhatsAppNumbers') IS NULL " +
            "ALTER TABLE [dbo].[Roles] ADD [AllowManageWhatsAppNumbers] bit NOT NULL CONSTRAINT [DF_Roles_AllowManageWhatsAppNumbers] DEFAULT (0);");
        migrationBuilder.Sql(
            "IF COL_LENGTH(N'dbo.Roles', N'SetPrintVoucherBeforeSaving') IS NULL " +
            "ALTER TABLE [dbo].[Roles] ADD [SetPrintVoucherBeforeSaving] bit NOT NULL CONSTRAINT [DF_Roles_SetPrintVoucherBeforeSaving] DEFAULT (0);");
        migrationBuilder.Sql(
            "IF COL_LENGTH(N'dbo.Roles', N'AllowOverrideTaxDetails') IS NULL " +
            "ALTER TABLE [dbo].[Roles] ADD [AllowOverrideTaxDetails] bit NOT NULL CONSTRAINT [DF_Roles_AllowOverrideTaxDetails] DEFAULT (0);");
        migrationBuilder.Sql(
            "IF COL_LENGTH(N'dbo.Roles', N'ExcludeOnAccountBillAllocations') IS NULL " +
            "ALTER TABLE [dbo].[Roles] ADD [ExcludeOnAccountBillAllocations] bit NOT NULL CONSTRAINT [DF_Roles_ExcludeOnAccountBillAllocations] DEFAULT (0);");
        migrationBuilder.Sql(
            "IF COL_LENGTH(N'dbo.Roles', N'AllowCompanyConnect') IS NULL " +
            "ALTER TABLE [dbo].[Roles] ADD [AllowCompanyConnect] bit NOT NULL CONSTRAINT [DF_Roles_AllowCompanyConnect] DEFAULT (0);");
        // The extra UseRemoteAuth check exists because RenameUseTallyNetAuthToUseRemoteAuth
        // renames this column. Without it, rerunning this script after the rename would add
        // UseTallyNetAuth a second time beside UseRemoteAuth.
        migrationBuilder.Sql(
            "IF COL_LENGTH(N'dbo.Roles', N'UseTallyNetAuth') IS NULL AND COL_LENGTH(N'dbo.Roles', N'UseRemoteAuth') IS NULL " +
            "ALTER TABLE [dbo].[Roles] ADD [UseTallyNetAuth] bit NOT NULL CONSTRAINT [DF_Roles_UseTallyNetAuth] DEFAULT (0);");
        // Rules cascade-delete with their role. The (RoleId, RuleType) index serves fetching one
        // role's rules of a given type. SortOrder has no default or uniqueness rule.
        migrationBuilder.Sql(
            """
            IF OBJECT_ID(N'dbo.RoleSecurityRules', N'U') IS NULL
            BEGIN
                CREATE TABLE [dbo].[RoleSecurityRules] (
                    [Id] uniqueidentifier NOT NULL,
                    [RoleId] uniqueidentifier NOT NULL,
                    [RuleType] int NOT NULL,
                    [AccessType] int NOT NULL,
                    [Facility] nvarchar(150) NOT NULL,
                    [SortOrder] int NOT NULL,
                    CONSTRAINT [PK_RoleSecurityRules] PRIMARY KEY ([Id]),
                    CONSTRAINT [FK_RoleSecurityRules_Roles_RoleId] FOREIGN KEY ([RoleId]) REFERENCES [dbo].[Roles] ([Id]) ON DELETE CASCADE
                );
                CREATE INDEX [IX_RoleSecurityRules_RoleId_RuleType] ON [dbo].[RoleSecurityRules] ([RoleId], [RuleType]);
            END
            """);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The table is dropped before the columns; it references only Roles.Id, not the columns
        // removed below.
        migrationBuilder.DropTable(name: "RoleSecurityRules");
        // On SQL Server, EF Core's DropColumn first removes the column's default constraint, which
        // SQL Server requires before the column itself can go.
        migrationBuilder.DropColumn(name: "AllowSaveReportViews", table: "Roles");
        migrationBuilder.DropColumn(name: "AllowDeleteReportViews", table: "Roles");
        migrationBuilder.DropColumn(name: "AllowManageWhatsAppNumbers", table: "Roles");
        migrationBuilder.DropColumn(name: "SetPrintVoucherBeforeSaving", table: "Roles");
        migrationBuilder.DropColumn(name: "AllowOverrideTaxDetails", table: "Roles");
        migrationBuilder.DropColumn(name: "ExcludeOnAccountBillAllocations", table: "Roles");
        migrationBuilder.DropColumn(name: "AllowCompanyConnect", table: "Roles");
        // This drop expects the old name. When rolling back across the rename migration, that
        // migration's Down runs first and restores UseTallyNetAuth.
        migrationBuilder.DropColumn(name: "UseTallyNetAuth", table: "Roles");
    }
}

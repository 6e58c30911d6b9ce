/*
 * Creates the RoleReportAccess table, where each row grants one report key to one role, guarded so
 * it runs only when the table is missing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations;

/// <summary>Maps report access keys to roles.</summary>
[DbContext(typeof(ApplicationDbContext))]
[Migration("20261003090000_AddRoleReportAccess")]
public class AddRoleReportAccess : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // ON DELETE CASCADE removes a role's report grants when the role row is deleted. The
        // unique (RoleId, ReportKey) index rejects granting the same key twice to one role.
        migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = N'RoleReportAccess')
BEGIN
    CREATE TABLE [dbo].[RoleReportAccess] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [RoleId] UNIQUEIDENTIFIER NOT NULL,
        [ReportKey] NVARCHAR(150) NOT NULL,
        CONSTRAINT [PK_RoleReportAccess] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_RoleReportAccess_Roles_RoleId] FOREIGN KEY ([RoleId]) REFERENCES [Roles] ([Id]) ON DELETE CASCADE
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_RoleReportAccess_RoleId_ReportKey] ON [dbo].[RoleReportAccess] ([RoleId], [ReportKey]);
END
");
    }

    protected override void Down(MigrationBuilder migrationBuilder) { }
}

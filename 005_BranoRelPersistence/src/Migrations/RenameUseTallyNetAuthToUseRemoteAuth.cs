/*
 * Renames the Roles column UseTallyNetAuth to UseRemoteAuth in Up and reverses the rename in Down.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(ApplicationDbContext))]
[Migration("20260914130000_RenameUseTallyNetAuthToUseRemoteAuth")]
public class RenameUseTallyNetAuthToUseRemoteAuth : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The rename runs only when the old column exists and the new one does not, so a rerun
        // does nothing.
        migrationBuilder.Sql(
            "IF COL_LENGTH(N'dbo.Roles', N'UseTallyNetAuth') IS NOT NULL AND COL_LENGTH(N'dbo.Roles', N'UseRemoteAuth') IS NULL " +
            "EXEC sp_rename N'dbo.Roles.UseTallyNetAuth', N'UseRemoteAuth', N'COLUMN';");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // RenameColumn emits sp_rename without the existence checks used in Up.
        migrationBuilder.RenameColumn(
            name: "UseRemoteAuth",
            table: "Roles",
            newName: "UseTallyNetAuth");
    }
}

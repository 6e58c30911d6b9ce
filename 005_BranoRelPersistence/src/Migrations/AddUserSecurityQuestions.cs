/*
 * Adds two nullable nvarchar(300) columns, SecurityQuestion and SecurityAnswer, to dbo.Users with
 * raw SQL; Down drops both.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations;

[DbContext(typeof(ApplicationDbContext))]
[Migration("20260910181500_AddUserSecurityQuestions")]
public class AddUserSecurityQuestions : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // COL_LENGTH is NULL only when the column is absent, so the ALTER runs just then and an
        // existing column is left as it is.
        migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Users', N'SecurityQuestion') IS NULL
    ALTER TABLE [dbo].[Users] ADD [SecurityQuestion] nvarchar(300) NULL;
");

        migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Users', N'SecurityAnswer') IS NULL
    ALTER TABLE [dbo].[Users] ADD [SecurityAnswer] nvarchar(300) NULL;
");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a column also discards the values stored in it.
        migrationBuilder.DropColumn(name: "SecurityQuestion", table: "Users");
        migrationBuilder.DropColumn(name: "SecurityAnswer", table: "Users");
    }
}

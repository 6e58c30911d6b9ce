/*
 * Adds a nullable nvarchar(max) DispatchFromState column to Vouchers only when COL_LENGTH reports
 * it missing; existing vouchers get NULL.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations;

[DbContext(typeof(ApplicationDbContext))]
[Migration("20261003080000_AddVoucherDispatchFromState")]
public class AddVoucherDispatchFromState : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Vouchers', N'DispatchFromState') IS NULL
    ALTER TABLE [dbo].[Vouchers] ADD [DispatchFromState] nvarchar(max) NULL;
");
    }

    /// <summary>
    /// Down is empty, so the column stays after a rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) { }
}

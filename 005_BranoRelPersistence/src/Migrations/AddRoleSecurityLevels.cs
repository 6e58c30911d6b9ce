/*
 * Adds three nullable columns to the Roles table and ties BaseRoleId to another Roles row through
 * a self-referencing foreign key with its own index. Down undoes the steps in reverse order:
 * constraint, then index, then columns.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260913040000_AddRoleSecurityLevels")]
    public partial class AddRoleSecurityLevels : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Additive columns only — previous Roles rows remain valid;
            // every new column defaults to null.
            migrationBuilder.AddColumn<Guid>("BaseRoleId", "Roles", type: "uniqueidentifier", nullable: true);
            migrationBuilder.AddColumn<DateOnly>("BackdatedVoucherCutoffDate", "Roles", type: "date", nullable: true);
            migrationBuilder.AddColumn<int>("MaxBackdatedVoucherDays", "Roles", type: "int", nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Roles_BaseRoleId",
                table: "Roles",
                column: "BaseRoleId");

            // BaseRoleId points at another row of the same Roles table. Restrict refuses to delete
            // a role while any other role names it as its base.
            migrationBuilder.AddForeignKey(
                name: "FK_Roles_Roles_BaseRoleId",
                table: "Roles",
                column: "BaseRoleId",
                principalTable: "Roles",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped first, because its index and BaseRoleId cannot be removed
            // while the foreign key still uses them.
            migrationBuilder.DropForeignKey(
                name: "FK_Roles_Roles_BaseRoleId",
                table: "Roles");

            migrationBuilder.DropIndex(
                name: "IX_Roles_BaseRoleId",
                table: "Roles");

            // Once the constraint and index are gone, these three columns can be dropped in any
            // order.
            migrationBuilder.DropColumn(name: "BackdatedVoucherCutoffDate", table: "Roles");
            migrationBuilder.DropColumn(name: "BaseRoleId", table: "Roles");
            migrationBuilder.DropColumn(name: "MaxBackdatedVoucherDays", table: "Roles");
        }
    }
}

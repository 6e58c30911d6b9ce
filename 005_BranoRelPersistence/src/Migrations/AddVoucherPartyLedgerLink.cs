/*
 * EF Core migration that gives each voucher an optional link to a ledger row. Up adds a nullable
 * PartyLedgerId column to Vouchers, indexes it, then ties it to Ledgers.Id by a foreign key; Down
 * removes these in reverse order.
 */
using System;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260913050000_AddVoucherPartyLedgerLink")]
    public partial class AddVoucherPartyLedgerLink : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing voucher rows stay valid with no ledger set.
            migrationBuilder.AddColumn<Guid>(
                name: "PartyLedgerId",
                table: "Vouchers",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Vouchers_PartyLedgerId",
                table: "Vouchers",
                column: "PartyLedgerId");

            // Restrict makes the database refuse to delete a ledger while any voucher still
            // references it.
            migrationBuilder.AddForeignKey(
                name: "FK_Vouchers_Ledgers_PartyLedgerId",
                table: "Vouchers",
                column: "PartyLedgerId",
                principalTable: "Ledgers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Constraint and index go before the column, since the column cannot be dropped while
            // they depend on it.
            migrationBuilder.DropForeignKey(
                name: "FK_Vouchers_Ledgers_PartyLedgerId",
                table: "Vouchers");

            migrationBuilder.DropIndex(
                name: "IX_Vouchers_PartyLedgerId",
                table: "Vouchers");

            migrationBuilder.DropColumn(
                name: "PartyLedgerId",
                table: "Vouchers");
        }
    }
}

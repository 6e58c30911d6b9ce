/*
 * Runs an Entity Framework Core schema change on sales_invoices: Up adds three nvarchar(max) text
 * columns and one datetime2 column, and Down drops the same four so the step can be rolled back.
 */
using System;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// Adds GSP ack-number / ack-code / filing timestamp / QR-code-data fields
    /// to <c>sales_invoices</c>.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260912000100_AddGspFilingResultFields")]
    public partial class AddGspFilingResultFields : Migration
    {
        /// <summary>
        /// Every column is nullable, so existing invoice rows simply get NULL and the change needs
        /// no default value or backfill.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "GstAckNumber",
                table: "sales_invoices",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "GstAckCode",
                table: "sales_invoices",
                type: "nvarchar(max)",
                nullable: true);

            // datetime2 stores no offset or time zone, so the code that writes and reads this
            // value must agree on which zone it uses.
            migrationBuilder.AddColumn<DateTime>(
                name: "GspFiledAt",
                table: "sales_invoices",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "GstQrCodeData",
                table: "sales_invoices",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <summary>
        /// Rolling back discards any values already stored in these four columns.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "GstAckNumber",
                table: "sales_invoices");
            migrationBuilder.DropColumn(
                name: "GstAckCode",
                table: "sales_invoices");
            migrationBuilder.DropColumn(
                name: "GspFiledAt",
                table: "sales_invoices");
            migrationBuilder.DropColumn(
                name: "GstQrCodeData",
                table: "sales_invoices");
        }
    }
}

/*
 * Adds nullable columns for signed output and last failure details to the e-invoice and e-way bill
 * tables in Up, and drops the same six columns in Down. Each column is nullable, so existing rows
 * simply read NULL and no default value is needed.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to ApplicationDbContext's model, and EF Core
    /// applies migrations in order of the id string, whose leading timestamp sets its position.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260912000100_AddGspFilingResultFields")]
    public class AddGspFilingResultFields : Migration
    {
        /// <summary>
        /// Additive migration that introduces the populate-on-success
        /// columns on the two GSP-gated filing-state tables:
        ///
        ///   • EInvoiceRecords.SignedQrCode       (nvarchar(max), nullable)
        ///   • EInvoiceRecords.SignedInvoice      (nvarchar(max), nullable)
        ///   • EInvoiceRecords.LastFailureReason  (nvarchar(1000), nullable)
        ///   • EInvoiceRecords.LastFailureAtUtc   (datetimeoffset, nullable)
        ///   • EWayBillRecords.LastFailureReason  (nvarchar(1000), nullable)
        ///   • EWayBillRecords.LastFailureAtUtc   (datetimeoffset, nullable)
        ///
        /// None of these columns are mutated for an existing row by the migration
        /// (no backfill), so this is purely an additive operation.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both signed columns use nvarchar(max), so the signed payloads have no length cap at
            // the database level.
            migrationBuilder.AddColumn<string>(
                name: "SignedInvoice",
                table: "EInvoiceRecords",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SignedQrCode",
                table: "EInvoiceRecords",
                type: "nvarchar(max)",
                nullable: true);

            // Passing maxLength alongside the explicit nvarchar(1000) type keeps the model's
            // length in step with the column. SQL Server rejects a write longer than 1000
            // characters rather than shortening it, so callers must trim reasons first.
            migrationBuilder.AddColumn<string>(
                name: "LastFailureReason",
                table: "EInvoiceRecords",
                type: "nvarchar(1000)",
                maxLength: 1000,
                nullable: true);

            // datetimeoffset stores the offset with the instant, so a failure time written as UTC
            // keeps its zero offset.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "LastFailureAtUtc",
                table: "EInvoiceRecords",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LastFailureReason",
                table: "EWayBillRecords",
                type: "nvarchar(1000)",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "LastFailureAtUtc",
                table: "EWayBillRecords",
                type: "datetimeoffset",
                nullable: true);
        }

        /// <summary>
        /// Dropping these columns deletes any signed invoice, QR code and failure data stored in
        /// them, and a later Up brings them back only as empty NULL columns.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "SignedInvoice",
                table: "EInvoiceRecords");

            migrationBuilder.DropColumn(
                name: "SignedQrCode",
                table: "EInvoiceRecords");

            migrationBuilder.DropColumn(
                name: "LastFailureReason",
                table: "EInvoiceRecords");

            migrationBuilder.DropColumn(
                name: "LastFailureAtUtc",
                table: "EInvoiceRecords");

            // The e-way bill table gets only the two failure columns, so only those two are
            // dropped here.
            migrationBuilder.DropColumn(
                name: "LastFailureReason",
                table: "EWayBillRecords");

            migrationBuilder.DropColumn(
                name: "LastFailureAtUtc",
                table: "EWayBillRecords");
        }
    }
}

/*
 * Swaps four SQL Server nonclustered indexes on Vouchers, VoucherLines and VoucherItemLines
 * between a key-only form and a covering form with INCLUDE columns, using raw SQL. Up builds the
 * covering versions and Down rebuilds the plain ones under the same names. Both directions drop
 * before they create, because CREATE INDEX fails when an index with that name already exists on
 * the table.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260914073546_AddDashboardCoveringIndexes")]
    public partial class AddDashboardCoveringIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each IF EXISTS matches sys.indexes on both the name and the table's object id, so an
            // absent index is skipped rather than raising an error. INCLUDE columns are stored in
            // the index leaf rows. A query on CompanyId, Status and a VoucherDate range that
            // returns VoucherNumber can then be answered from the index without reading the table.
            migrationBuilder.Sql(@"
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Vouchers_CompanyId_Status_VoucherDate' AND object_id = OBJECT_ID('Vouchers'))
    DROP INDEX IX_Vouchers_CompanyId_Status_VoucherDate ON Vouchers;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_VoucherLines_LedgerId' AND object_id = OBJECT_ID('VoucherLines'))
    DROP INDEX IX_VoucherLines_LedgerId ON VoucherLines;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_VoucherLines_VoucherId' AND object_id = OBJECT_ID('VoucherLines'))
    DROP INDEX IX_VoucherLines_VoucherId ON VoucherLines;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_VoucherItemLines_VoucherId' AND object_id = OBJECT_ID('VoucherItemLines'))
    DROP INDEX IX_VoucherItemLines_VoucherId ON VoucherItemLines;

CREATE NONCLUSTERED INDEX IX_Vouchers_CompanyId_Status_VoucherDate 
ON Vouchers (CompanyId, Status, VoucherDate) 
INCLUDE (VoucherTypeId, PartyLedgerId, VoucherNumber, CreatedAtUtc, IsDeleted);

CREATE NONCLUSTERED INDEX IX_VoucherLines_LedgerId 
ON VoucherLines (LedgerId) 
INCLUDE (VoucherId, Side, Amount);

CREATE NONCLUSTERED INDEX IX_VoucherLines_VoucherId 
ON VoucherLines (VoucherId) 
INCLUDE (LedgerId, Side, Amount);

CREATE NONCLUSTERED INDEX IX_VoucherItemLines_VoucherId 
ON VoucherItemLines (VoucherId) 
INCLUDE (StockItemId, Quantity, Rate, Amount);
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Runs the same guarded drops as Up, then recreates the four indexes on their key
            // columns only, without the INCLUDE lists.
            migrationBuilder.Sql(@"
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Vouchers_CompanyId_Status_VoucherDate' AND object_id = OBJECT_ID('Vouchers'))
    DROP INDEX IX_Vouchers_CompanyId_Status_VoucherDate ON Vouchers;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_VoucherLines_LedgerId' AND object_id = OBJECT_ID('VoucherLines'))
    DROP INDEX IX_VoucherLines_LedgerId ON VoucherLines;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_VoucherLines_VoucherId' AND object_id = OBJECT_ID('VoucherLines'))
    DROP INDEX IX_VoucherLines_VoucherId ON VoucherLines;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_VoucherItemLines_VoucherId' AND object_id = OBJECT_ID('VoucherItemLines'))
    DROP INDEX IX_VoucherItemLines_VoucherId ON VoucherItemLines;

CREATE NONCLUSTERED INDEX IX_Vouchers_CompanyId_Status_VoucherDate 
ON Vouchers (CompanyId, Status, VoucherDate);

CREATE NONCLUSTERED INDEX IX_VoucherLines_LedgerId 
ON VoucherLines (LedgerId);

CREATE NONCLUSTERED INDEX IX_VoucherLines_VoucherId 
ON VoucherLines (VoucherId);

CREATE NONCLUSTERED INDEX IX_VoucherItemLines_VoucherId 
ON VoucherItemLines (VoucherId);
");
        }
    }
}

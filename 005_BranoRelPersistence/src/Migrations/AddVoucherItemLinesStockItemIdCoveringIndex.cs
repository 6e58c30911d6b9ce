/*
 * Replaces the single-column index on VoucherItemLines.StockItemId with one that also carries
 * VoucherId, Quantity, Rate, Amount and IsInward. Down swaps it back to the plain form.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260925120000_AddVoucherItemLinesStockItemIdCoveringIndex")]
    /// <inheritdoc />
    public partial class AddVoucherItemLinesStockItemIdCoveringIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CREATE INDEX fails when the name is already taken, so the old index is dropped
            // first, and this migration rebuilds the index on every run. The INCLUDE list stores
            // those five columns in the index leaf rows. A query that filters on StockItemId and
            // reads only those columns therefore needs no lookups into the base table.
            migrationBuilder.Sql(@"
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_VoucherItemLines_StockItemId' AND object_id = OBJECT_ID('VoucherItemLines'))
    DROP INDEX IX_VoucherItemLines_StockItemId ON VoucherItemLines;

CREATE NONCLUSTERED INDEX IX_VoucherItemLines_StockItemId 
ON VoucherItemLines (StockItemId) 
INCLUDE (VoucherId, Quantity, Rate, Amount, IsInward);
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Restores the plain, non-covering index.
            migrationBuilder.Sql(@"
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_VoucherItemLines_StockItemId' AND object_id = OBJECT_ID('VoucherItemLines'))
    DROP INDEX IX_VoucherItemLines_StockItemId ON VoucherItemLines;

CREATE NONCLUSTERED INDEX IX_VoucherItemLines_StockItemId 
ON VoucherItemLines (StockItemId);
");
        }
    }
}

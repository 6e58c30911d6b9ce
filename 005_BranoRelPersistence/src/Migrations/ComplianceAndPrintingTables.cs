using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    public partial class ComplianceAndPrintingTables : Migration
    {
        /// <summary>
        /// Reverts this step by dropping the three tables it adds; any rows stored in them are
        /// lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop removes its table and data permanently.
            migrationBuilder.DropTable(name: "EInvoiceRecords");
            migrationBuilder.DropTable(name: "EWayBillRecords");
            migrationBuilder.DropTable(name: "InvoicePrintTemplates");
        }
    }
}

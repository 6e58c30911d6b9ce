using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20260822130000_ComplianceAndPrintingTables")]
    public partial class ComplianceAndPrintingTables : Migration
    {
        /// <summary>
        /// The body of this step is not among the sources, so it changes nothing here. The schema
        /// of the PostgreSQL stand-in is made from the model instead (EnsureCreated).
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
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

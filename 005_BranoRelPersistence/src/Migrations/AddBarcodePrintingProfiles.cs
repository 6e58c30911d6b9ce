using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    public partial class AddBarcodePrintingProfiles : Migration
    {
        /// <summary>
        /// Reverting deletes both tables with every stored profile row; the data cannot be
        /// recovered by reapplying Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // A null schema targets the connection's default schema.
            migrationBuilder.DropTable(
                name: "BarcodeLabelProfiles",
                schema: null);

            migrationBuilder.DropTable(
                name: "BarcodePrinterProfiles",
                schema: null);
        }
    }
}

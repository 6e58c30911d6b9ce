using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    public partial class AddBarcodePrintingProfiles : Migration
    {
        /// <summary>
        /// The body of this step is not among the sources, so it changes nothing here. The schema
        /// of the PostgreSQL stand-in is made from the model instead (EnsureCreated).
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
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

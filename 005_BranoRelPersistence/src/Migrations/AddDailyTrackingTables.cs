using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddDailyTrackingTables : Migration
    {

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses this migration by dropping its three tables; rows in them are lost,
            // and Up must recreate the tables before they hold data again.
            migrationBuilder.DropTable(
                name: "AddOnDailyProductions");

            migrationBuilder.DropTable(
                name: "AddOnDailyStocks");

            migrationBuilder.DropTable(
                name: "AddOnItemPreferences");
        }
    }
}

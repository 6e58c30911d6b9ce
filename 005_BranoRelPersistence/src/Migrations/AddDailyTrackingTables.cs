using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20260827084516_AddDailyTrackingTables")]
    public partial class AddDailyTrackingTables : Migration
    {
        /// <summary>
        /// The body of this step is not among the sources, so it changes nothing here. The schema
        /// of the PostgreSQL stand-in is made from the model instead (EnsureCreated).
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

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

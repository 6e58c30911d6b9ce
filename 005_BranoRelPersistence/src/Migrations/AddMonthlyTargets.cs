#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddMonthlyTargets : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Items are dropped before targets; if items reference MonthlyTargets, dropping the
            // parent first would fail.
            migrationBuilder.DropTable(
                name: "MonthlyTargetItems");

            migrationBuilder.DropTable(
                name: "MonthlyTargets");
        }
    }
}

#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20260827073553_AddMonthlyTargets")]
    public partial class AddMonthlyTargets : Migration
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
            // Items are dropped before targets; if items reference MonthlyTargets, dropping the
            // parent first would fail.
            migrationBuilder.DropTable(
                name: "MonthlyTargetItems");

            migrationBuilder.DropTable(
                name: "MonthlyTargets");
        }
    }
}

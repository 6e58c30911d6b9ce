using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260913020000_AddReversingJournalMemorandumFields")]
    public partial class AddReversingJournalMemorandumFields : Migration
    {
        /// <summary>
        /// The body of this step is not among the sources, so it changes nothing here. The schema
        /// of the PostgreSQL stand-in is made from the model instead (EnsureCreated).
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}

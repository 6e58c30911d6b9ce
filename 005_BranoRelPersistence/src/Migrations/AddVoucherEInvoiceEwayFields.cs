using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260913000000_AddVoucherEInvoiceEwayFields")]
    public partial class AddVoucherEInvoiceEwayFields : Migration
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

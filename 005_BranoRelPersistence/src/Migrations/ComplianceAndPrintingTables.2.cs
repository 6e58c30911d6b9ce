using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20260822130000_ComplianceAndPrintingTables")]
    public partial class ComplianceAndPrintingTables : Migration
    {
    }
}

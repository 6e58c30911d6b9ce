using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260913000000_AddVoucherEInvoiceEwayFields")]
    public partial class AddVoucherEInvoiceEwayFields : Migration
    {
    }
}

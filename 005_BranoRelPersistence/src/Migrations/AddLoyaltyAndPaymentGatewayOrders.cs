using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260913060000_AddLoyaltyAndPaymentGatewayOrders")]
    public partial class AddLoyaltyAndPaymentGatewayOrders : Migration
    {
    }
}

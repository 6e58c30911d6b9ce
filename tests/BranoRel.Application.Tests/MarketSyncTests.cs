/*
 * Drives the field-sales ingestion commands: exporting customers, turning incoming orders into
 * sales-order vouchers, matching or registering the ordering party, and creating salesmen. The
 * Order helper builds a fixed one-line order, so each test only varies the order number, party
 * name, GSTIN and customer id. Voucher numbers such as SO-MKT-0001 are asserted per fresh company
 * from SalesBooks. The role test temporarily renames a role that every company shares and restores
 * it afterwards.
 */
using BranoRel.Application.Features.MarketSync.Commands;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Application.Features.MarketSync.Queries;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

/// <summary>MarketConnect, the field-sales app, reading customers and sending the orders its salesmen book.</summary>
[Collection(ErpServer.Collection)]
public class MarketSyncTests(ErpServer server)
{
    /// <summary>
    /// The totals match the single line: 10 x 100 = 1,000, tax 180 at 18%, grand total 1,180. When
    /// customerId is given the tests pass a meaningless name, so the id alone must identify the
    /// party.
    /// </summary>
    private static MarketSalesOrderIngestDto Order(string? number, string customer, string? gstin = null, Guid? customerId = null) => new(
        number, SalesBooks.Date, null, customer, "9876543210", null, gstin, "1 MG Road, Pune", null,
        "Suresh", null, null, null, null, 1000m, 0m, 180m, 1180m,
        [new("CF-1", "Ceiling Fan", 10m, "Crt", 100m, 0m, 0m, 18m, 180m, 1180m, "")],
        customerId);

    [Fact]
    public async Task Order_booked_in_the_field_becomes_a_sales_order_once()
    {
        var books = await SalesBooks.OpenAsync(server);
        var customers = await server.SendAsync(new ExportMarketCustomersQuery(books.Company.Id), books.Owner);
        var ravi = customers.Single(c => c.Name == "Ravi Traders");

        // The same order number MC-77 is sent twice; the second ingest must return the first
        // voucher instead of creating another.
        var first = await server.SendAsync(new IngestMarketSalesOrderCommand(books.Company.Id, Order("MC-77", "anything", customerId: ravi.Id)), books.Owner);
        var again = await server.SendAsync(new IngestMarketSalesOrderCommand(books.Company.Id, Order("MC-77", "anything", customerId: ravi.Id)), books.Owner);

        Assert.Equal(SalesBooks.CustomerGstin, ravi.Gstin);
        Assert.True(first.Success);
        // This is the first market order in a new company, hence sequence 0001.
        Assert.Equal("SO-MKT-0001", first.VoucherNumber);
        Assert.Equal(first.VoucherId, again.VoucherId);
        var order = await server.QueryAsync(db => db.Vouchers.Include(v => v.VoucherType).Include(v => v.ItemLines)
            .SingleAsync(v => v.Id == first.VoucherId));
        Assert.Equal(VoucherCategory.SalesOrder, order.VoucherType!.Category);
        Assert.Equal(books.Ledgers["Ravi Traders"], order.PartyLedgerId);
        Assert.Equal("MC-77", order.ReferenceNumber);
        var line = Assert.Single(order.ItemLines);
        Assert.Equal(books.ItemId, line.StockItemId);
        Assert.Equal(10m, line.Quantity);
    }

    [Fact]
    public async Task A_new_customer_is_found_by_gstin_or_registered()
    {
        var books = await SalesBooks.OpenAsync(server);

        // The name differs from the existing ledger, but the GSTIN matches Ravi Traders, so the
        // order must land on that ledger.
        var byGstin = await server.SendAsync(new IngestMarketSalesOrderCommand(books.Company.Id,
            Order("MC-1", "Ravi Traders Pvt Ltd", SalesBooks.CustomerGstin)), books.Owner);
        // An unseen GSTIN and name must register a new customer ledger; it is numbered 0002
        // because the GSTIN-matched order above took 0001.
        var newcomer = await server.SendAsync(new IngestMarketSalesOrderCommand(books.Company.Id,
            Order("MC-2", "Kiran Electricals", "27BBBBB1111B1Z5")), books.Owner);

        Assert.Equal("SO-MKT-0002", newcomer.VoucherNumber);
        Assert.Equal(books.Ledgers["Ravi Traders"], await server.QueryAsync(db => db.Vouchers
            .Where(v => v.Id == byGstin.VoucherId).Select(v => v.PartyLedgerId).SingleAsync()));
        var kiran = await server.QueryAsync(db => db.Ledgers.Include(l => l.AccountGroup)
            .SingleAsync(l => l.CompanyId == books.Company.Id && l.Name == "Kiran Electricals"));
        Assert.Equal("Sundry Debtors", kiran.AccountGroup!.Name);
        Assert.Equal(GstRegistrationType.Regular, kiran.GstRegistrationType);
    }

    [Theory]
    [InlineData(" ", false)]
    [InlineData("MC-9", true)]
    public async Task Orders_without_a_number_or_with_an_unknown_customer_are_refused(string number, bool unknownCustomer)
    {
        var books = await SalesBooks.OpenAsync(server);

        var result = await server.SendAsync(new IngestMarketSalesOrderCommand(books.Company.Id,
            Order(number, "Ravi Traders", customerId: unknownCustomer ? Guid.NewGuid() : null)), books.Owner);

        Assert.False(result.Success);
        Assert.Equal("Failed", result.Status);
        // A refused order must leave no voucher at all in the company.
        Assert.Equal(0, await server.QueryAsync(db => db.Vouchers.CountAsync(v => v.CompanyId == books.Company.Id)));
    }

    [Fact]
    public async Task A_salesman_sent_when_no_sales_role_exists_is_given_no_role()
    {
        var books = await SalesBooks.OpenAsync(server);
        // Roles are looked up by name alone, not per company, so renaming Salesman leaves no role
        // of that name anywhere while the ingest runs.
        await RenameRoleAsync(SystemRoles.Salesman, "Field Staff");
        try
        {
            await server.SendAsync(new IngestMarketSalesmenTargetsCommand(books.Company.Id,
                new([new("Suresh", "suresh.field@example.com", null, "Salesman")], [])), books.Owner);
        }
        finally
        {
            // Restored in finally so later tests on the shared server still find the Salesman role
            // even if the ingest throws.
            await RenameRoleAsync("Field Staff", SystemRoles.Salesman);
        }

        // SingleAsync fails if the fixed e-mail is found zero or several times, so the ingest must
        // have created exactly one such user.
        var suresh = await server.QueryAsync(db => db.Users.Include(u => u.UserRoles)
            .SingleAsync(u => u.Email == "suresh.field@example.com"));
        Assert.Empty(suresh.UserRoles);
    }

    private Task RenameRoleAsync(string name, string newName) => server.QueryAsync(async db =>
    {
        // SingleAsync throws when no role, or more than one, carries the name.
        var role = await db.Roles.SingleAsync(r => r.Name == name);
        role.UpdateDetails(newName, role.Description);
        return await db.SaveChangesAsync();
    });
}

/*
 * A supplier scheme counts purchases from its supplier toward quantity slabs, and its progress
 * reports how far the next slab is. A scheme that ends before it starts is refused. SupplierAsync
 * adds the supplier under Sundry Creditors, and PurchaseAsync posts a purchase of the SalesBooks
 * item at 80 a unit.
 */
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.SupplierSchemes;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class SupplierSchemesTests(ErpServer server)
{
    [Fact]
    public async Task Purchase_from_the_supplier_counts_toward_the_scheme_and_names_the_next_slab()
    {
        var books = await SalesBooks.OpenAsync(server);
        var supplier = await SupplierAsync(books);
        // The scheme runs from the first of the sales month to its last day, because
        // AddMonths(1).AddDays(-1) lands on that month's end.
        var monthStart = new DateOnly(SalesBooks.Date.Year, SalesBooks.Date.Month, 1);
        await server.SendAsync(new CreateSupplierSchemeCommand(books.Company.Id, new SaveSupplierSchemeInput(
            "Monsoon fans", supplier, "Breeze", SchemePeriod.Monthly, SchemeBasis.PurchaseQuantity, null,
            monthStart, monthStart.AddMonths(1).AddDays(-1),
            [new(10m, "Percent", 2m, "2% off"), new(25m, "Percent", 3m, "3% off")], null)), books.Owner);

        await PurchaseAsync(books, supplier, 12m);
        var progress = await server.SendAsync(new GetSupplierSchemesProgressQuery(books.Company.Id, SalesBooks.Date), books.Owner);

        var current = Assert.Single(progress.Schemes).Current!;
        // 12 bought is at least the 10 slab and below the 25 one. So one slab is reached, the next
        // target is 25, and the shortfall is 25 - 12 = 13.
        Assert.Equal((12m, 1, 25m, 13m), (current.Achieved, current.ReachedSlab, current.NextTarget, current.Shortfall));
    }

    [Fact]
    public async Task Scheme_ending_before_it_starts_is_refused()
    {
        var books = await SalesBooks.OpenAsync(server);
        var supplier = await SupplierAsync(books);

        var ex = await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => server.SendAsync(new CreateSupplierSchemeCommand(books.Company.Id,
            new SaveSupplierSchemeInput("Backwards", supplier, null, SchemePeriod.Monthly, SchemeBasis.PurchaseValue, null,
                SalesBooks.Date, SalesBooks.Date.AddDays(-1), [new(1000m, "Amount", 50m, "")], null)), books.Owner));

        // The reversed dates are the only validation failure, because Single fails if any other
        // error is raised.
        Assert.Equal("The scheme ends before it starts.", Assert.Single(ex.Errors).ErrorMessage);
    }

    private async Task<Guid> SupplierAsync(SalesBooks books)
    {
        var creditors = await server.QueryAsync(db => db.AccountGroups.SingleAsync(g => g.CompanyId == books.Company.Id && g.Name == "Sundry Creditors"));
        return (await server.SendAsync(new CreateLedgerCommand(books.Company.Id, "Breeze Fans Pvt Ltd", creditors.Id, 0m, BalanceType.Credit, false, false,
            null, null, null, GstRegistrationType.Unregistered, "Maharashtra", "Pune", null, null), books.Owner)).Id;
    }

    private async Task PurchaseAsync(SalesBooks books, Guid supplier, decimal quantity)
    {
        var purchase = await server.QueryAsync(db => db.VoucherTypes
            .Where(t => t.CompanyId == books.Company.Id && t.Category == VoucherCategory.Purchase && t.Name == "Purchase").Select(t => t.Id).SingleAsync());
        // Each unit costs 80, so 12 units give 960, debited to Purchase Account and credited to
        // the supplier.
        var amount = quantity * 80m;
        await server.SendAsync(new CreateVoucherCommand(books.Company.Id, purchase, SalesBooks.Date, "Fans", "B-77", null, Guid.NewGuid(),
            [
                new(books.Ledgers["Purchase Account"], BalanceType.Debit, amount, null),
                new(supplier, BalanceType.Credit, amount, null),
            ],
            [new(books.ItemId, quantity, 80m, amount, "Fans", IsInward: true)],
            PartyLedgerId: supplier), books.Owner);
    }
}

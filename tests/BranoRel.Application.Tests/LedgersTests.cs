/*
 * Creates a debtor ledger in a new company and reads it back through the paged ledger list, first
 * by page and then by search term.
 */
using BranoRel.Application.Features.AccountGroups.Queries;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Ledgers.Queries;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Pagination;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class LedgersTests(ErpServer server)
{
    [Fact]
    public async Task Created_ledger_shows_in_the_paged_and_searched_list()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        // Finds the company's Sundry Debtors group; Single requires exactly one group with that
        // name.
        var debtors = (await server.SendAsync(new GetAccountGroupsQuery(company.Id), owner)).Single(g => g.Name == "Sundry Debtors");

        var ledger = await server.SendAsync(new CreateLedgerCommand(company.Id, "Ravi Traders", debtors.Id, 500m, BalanceType.Debit,
            true, false, 10000m, 30, null, GstRegistrationType.Unregistered, "Maharashtra", null, null, "9876543210"), owner);

        // A full page of 2 with more behind it means the new company holds more than two ledgers,
        // the created one among them.
        var firstPage = await server.SendAsync(new GetLedgersQuery(company.Id, new PaginationRequest { PageNumber = 1, PageSize = 2 }), owner);
        Assert.Equal(2, firstPage.Items.Count);
        Assert.True(firstPage.TotalCount > 2);
        Assert.True(firstPage.HasNextPage);

        // Searching "Ravi" with the default paging matches only the new ledger.
        var found = await server.SendAsync(new GetLedgersQuery(company.Id, new PaginationRequest { SearchTerm = "Ravi" }), owner);
        var item = Assert.Single(found.Items);
        Assert.Equal(ledger.Id, item.Id);
        Assert.Equal("Sundry Debtors", item.AccountGroupName);
        // The list reports the opening balance of 500 that was sent.
        Assert.Equal(500m, item.OpeningBalance);
    }
}

/*
 * Tests the customer-facing portal, where a party signs in with its mobile number and PIN and may
 * read only its own ledger. PartyLogins.CustomerAsync creates a debtor ledger with a random
 * mobile, records it in the SalesBooks ledger map and returns the signed-in principal. The tests
 * then send portal queries as that principal.
 */
using System.Security.Claims;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.PartyPortal.Queries;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class PartyPortalTests(ErpServer server)
{
    [Fact]
    public async Task Party_signed_in_by_mobile_and_pin_sees_its_own_balance_on_the_dashboard()
    {
        var books = await SalesBooks.OpenAsync(server);
        var (party, _) = await PartyLogins.CustomerAsync(server, books, "Kiran Agencies");
        // Kiran buys 10 x 100, which is 1,180 with 18% GST; the next sale goes to the default
        // customer and must not affect Kiran's balance.
        await books.SellAsync(10, 100m, "Kiran Agencies");
        await books.SellAsync(1, 100m);

        var dashboard = await server.SendAsync(new GetPartyDashboardQuery(), party);

        Assert.Equal((books.Ledgers["Kiran Agencies"], "Customer", books.Company.Id), (dashboard.LedgerId, dashboard.PartyType, dashboard.CompanyId));
        Assert.Equal((1180m, BalanceType.Debit), (dashboard.CurrentBalance, dashboard.BalanceType));
    }

    [Fact]
    public async Task Party_cannot_read_the_outstanding_bills_of_another_party()
    {
        var books = await SalesBooks.OpenAsync(server);
        var (party, _) = await PartyLogins.CustomerAsync(server, books, "Kiran Agencies");
        await books.SellAsync(1, 100m);

        await Assert.ThrowsAsync<BranoRel.Shared.Exceptions.NotFoundException>(() =>
            server.SendAsync(new GetPartyOutstandingBillsQuery(books.Ledgers["Ravi Traders"]), party));
    }

    [Fact]
    public async Task Staff_user_without_a_party_ledger_has_no_dashboard()
    {
        await Assert.ThrowsAsync<UnauthorizedAccessException>(async () =>
            await server.SendAsync(new GetPartyDashboardQuery(), await server.OwnerAsync()));
    }
}

/// <summary>A customer ledger with a mobile number, and its Party Portal login made by signing in with the mobile and the default PIN.</summary>
internal static class PartyLogins
{
    public static async Task<(ClaimsPrincipal Party, string Phone)> CustomerAsync(ErpServer server, SalesBooks books, string name)
    {
        // Builds a 10-digit number starting with 9. The random part lies between 100,000,000 and
        // 999,999,998, since NextInt64's upper bound is exclusive.
        var phone = "9" + Random.Shared.NextInt64(100_000_000, 999_999_999);
        var debtors = await server.QueryAsync(db => db.AccountGroups.SingleAsync(g => g.CompanyId == books.Company.Id && g.Name == "Sundry Debtors"));
        var ledger = await server.SendAsync(new CreateLedgerCommand(books.Company.Id, name, debtors.Id, 0m, BalanceType.Debit, false, false,
            null, null, null, GstRegistrationType.Unregistered, "Maharashtra", "Pune", null, phone), books.Owner);
        // Recorded in the shared ledger map so tests can address the new party by name.
        books.Ledgers[name] = ledger.Id;
        // The PIN is the last four digits of the mobile; for 9123456789 it is 6789.
        return (await server.SignInAsync(phone, phone[6..]), phone);
    }
}

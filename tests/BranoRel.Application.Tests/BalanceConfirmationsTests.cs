/*
 * Records a party's balance confirmation against the sales books and reads it back with the
 * party's ledger name. It then checks that the validator refuses two rule breaks, each reported
 * under a named property.
 */
using BranoRel.Application.Features.BalanceConfirmations;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class BalanceConfirmationsTests(ErpServer server)
{
    [Fact]
    public async Task Party_balance_confirmation_is_recorded_and_listed()
    {
        var books = await SalesBooks.OpenAsync(server);
        var party = books.Ledgers["Ravi Traders"];

        var saved = await server.SendAsync(new RecordBalanceConfirmationCommand(books.Company.Id, party, new DateOnly(2025, 6, 30),
            1180m, BalanceType.Debit, BalanceConfirmationStatus.Confirmed, "Signed copy", new DateOnly(2025, 7, 5), "Ravi"), books.Owner);

        // Assert.Single proves that the query for this party returns exactly the one confirmation
        // just saved.
        var listed = Assert.Single(await server.SendAsync(new GetBalanceConfirmationsQuery(books.Company.Id, party), books.Owner));
        Assert.Equal((saved.Id, "Ravi Traders", 1180m), (listed.Id, listed.LedgerName, listed.Balance));
    }

    /// <summary>
    /// Each row supplies a status, a received-on date and the property the validator must name. A
    /// received-on date of the day before the balance date trips ReceivedOn.
    /// </summary>
    [Theory]
    [InlineData(BalanceConfirmationStatus.Disputed, "2025-07-05", "PartyBalance")]   // disputed without the party's figure
    [InlineData(BalanceConfirmationStatus.Confirmed, "2025-06-29", "ReceivedOn")]    // received before the balance date
    public async Task Confirmation_breaking_a_rule_is_refused(BalanceConfirmationStatus status, string receivedOn, string property)
    {
        var books = await SalesBooks.OpenAsync(server);

        // ThrowsAsync needs the exact FluentValidation.ValidationException type, so a wrapped or
        // derived exception would fail the test.
        var ex = await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => server.SendAsync(new RecordBalanceConfirmationCommand(
            books.Company.Id, books.Ledgers["Ravi Traders"], new DateOnly(2025, 6, 30), 1180m, BalanceType.Debit, status,
            "Phone call", DateOnly.Parse(receivedOn)), books.Owner));

        Assert.Contains(ex.Errors, e => e.PropertyName == property);
    }
}

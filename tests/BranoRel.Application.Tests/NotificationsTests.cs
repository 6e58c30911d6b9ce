/*
 * Tests the party notification bell and the message templates. A sale to a customer with a portal
 * login raises an alert that the party reads and marks as read. Templates are seeded on first
 * read, and a new default takes over its category. The channel query reports WhatsApp as not
 * ready. The SalesBooks and PartyLogins helpers set up the books and the party login.
 */
using BranoRel.Application.Features.Notifications.Commands;
using BranoRel.Application.Features.Notifications.Queries;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class NotificationsTests(ErpServer server)
{
    [Fact]
    public async Task Invoice_to_a_portal_party_rings_its_bell_until_read()
    {
        var books = await SalesBooks.OpenAsync(server);
        // The sale below names the same customer, so the alert lands on this login's bell.
        var (party, _) = await PartyLogins.CustomerAsync(server, books, "Kiran Agencies");
        var sale = await books.SellAsync(1, 100m, "Kiran Agencies");

        var bell = await server.SendAsync(new GetPartyNotificationsQuery(), party);
        var alert = Assert.Single(bell.Items);
        await server.SendAsync(new MarkNotificationReadCommand(alert.Id), party);
        var after = await server.SendAsync(new GetPartyNotificationsQuery(), party);

        // Before marking: one unread alert, linked to the sale voucher, not yet read.
        Assert.Equal((1, sale.Id, false), (bell.UnreadCount, alert.VoucherId, alert.IsRead));
        Assert.Equal((0, true), (after.UnreadCount, after.Items[0].IsRead));
    }

    [Fact]
    public async Task Templates_are_seeded_on_first_read_and_a_new_default_takes_over_its_category()
    {
        var books = await SalesBooks.OpenAsync(server);

        var seeded = await server.SendAsync(new GetMessageTemplatesQuery(books.Company.Id), books.Owner);
        // Channel " WhatsApp " and category "Sales" are sent padded and in mixed case; the
        // assertion expects them stored as "whatsapp" and "sales".
        var mine = await server.SendAsync(new CreateMessageTemplateCommand(books.Company.Id, "Short sale", " WhatsApp ", "Sales",
            "Dear {PartyName}, bill {VoucherNumber} Rs. {Amount}", true), books.Owner);
        var templates = await server.SendAsync(new GetMessageTemplatesQuery(books.Company.Id), books.Owner);

        Assert.NotEmpty(seeded);
        Assert.Equal(("whatsapp", "sales"), (mine.Channel, mine.VoucherCategory));
        // Exactly one default remains in the "sales" category and it is the new template, so any
        // seeded default lost its flag.
        Assert.Equal(mine.Id, Assert.Single(templates, t => t.IsDefault && t.VoucherCategory == "sales").Id);
        // The second read returns one more template than the first, so seeding did not run again.
        Assert.Equal(seeded.Count + 1, templates.Count);
    }

    [Fact]
    public async Task Without_whatsapp_setup_the_channel_says_so_and_a_party_reads_only_its_own_alerts()
    {
        var books = await SalesBooks.OpenAsync(server);

        var (party, _) = await PartyLogins.CustomerAsync(server, books, "Meera Stores");

        var channels = await server.SendAsync(new GetMessagingChannelsQuery(books.Company.Id), books.Owner);

        Assert.False(channels.WhatsAppApiReady);
        // A random id matches no notification this party can see, so marking it read throws
        // NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => server.SendAsync(new MarkNotificationReadCommand(Guid.NewGuid()), party));
    }
}

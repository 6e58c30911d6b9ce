/*
 * Creates a contact, then upserts on the same phone number and on a new one. It checks that the
 * first upsert updated the existing contact in place and that a phone fragment search finds it. A
 * second test shows that a malformed email is refused by validation.
 */
using BranoRel.Application.Features.Contacts.Commands;
using BranoRel.Application.Features.Contacts.Queries;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class ContactsTests(ErpServer server)
{
    [Fact]
    public async Task Contact_is_created_found_by_phone_and_upserted_on_the_same_number()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();

        var created = await server.SendAsync(new CreateContactCommand(company.Id, "Sunita Patil", "9822012345", "sunita@example.com", "Walk-in", null, false), owner);
        // Same number as the created contact, so the upsert returns the same id, takes the new
        // name and opt-in, and keeps the notes it was not given.
        var upserted = await server.SendAsync(new UpsertContactCommand(company.Id, "Sunita P.", "9822012345", null, true), owner);
        await server.SendAsync(new UpsertContactCommand(company.Id, "Anil", "9822099999", null, false), owner);

        // "20123" sits in the middle of the first number only, so the search matches inside phone
        // numbers, not just from the start.
        var found = await server.SendAsync(new GetContactsQuery(company.Id, "20123"), owner);

        Assert.Equal(created.Id, upserted.Id);
        Assert.Equal("Walk-in", upserted.Notes);
        var contact = Assert.Single(found);
        Assert.Equal(("Sunita P.", true), (contact.Name, contact.OptInMarketing));
        // Two contacts in total shows that the upsert on the repeated number created no new
        // contact.
        Assert.Equal(2, (await server.SendAsync(new GetContactsQuery(company.Id, null), owner)).Count);
    }

    [Fact]
    public async Task Contact_with_a_malformed_email_is_refused()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();

        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => server.SendAsync(
            new CreateContactCommand(company.Id, "Sunita", null, "not-an-email", null, null, false), owner));
    }
}

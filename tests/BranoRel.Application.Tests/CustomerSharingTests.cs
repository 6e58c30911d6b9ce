/*
 * Reads the sharing defaults for a new company, saves a new set of switches and reads them back.
 * It also checks that saving for an unknown company id gives NotFoundException.
 */
using BranoRel.Application.Features.CustomerSharing;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class CustomerSharingTests(ErpServer server)
{
    [Fact]
    public async Task Sharing_switches_start_on_and_are_saved_as_sent()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();

        var defaults = await server.SendAsync(new GetCustomerSharingSettingsQuery(company.Id), owner);
        await server.SendAsync(new UpdateCustomerSharingSettingsCommand(company.Id, false, true, false, true, true), owner);
        var saved = await server.SendAsync(new GetCustomerSharingSettingsQuery(company.Id), owner);

        // By default invoice download, statement download and sharing are on, screenshot blocking
        // is off and links last 7 days.
        Assert.Equal((true, true, true, false, 7), (defaults.PortalInvoiceDownload, defaults.PortalStatementDownload, defaults.PortalSharing, defaults.PortalBlockScreenshots, defaults.LinkDays));
        // The update command takes no link-days value, so the saved settings keep 7.
        Assert.Equal(new CustomerSharingSettingsDto(company.Id, false, 7, true, false, true, true), saved);
    }

    [Fact]
    public async Task Settings_of_an_unknown_company_are_not_found()
    {
        await Assert.ThrowsAsync<NotFoundException>(async () =>
            await server.SendAsync(new UpdateCustomerSharingSettingsCommand(Guid.NewGuid(), true, true, true, true, false), await server.OwnerAsync()));
    }
}

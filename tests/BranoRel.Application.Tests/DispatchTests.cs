/*
 * Covers drivers and vehicles. Saving a vehicle normalises its registration number, a second
 * vehicle with the same number after normalising is a conflict, deleting a driver clears that
 * driver from the vehicles that had it as default, and malformed numbers fail validation.
 */
using BranoRel.Application.Features.Dispatch;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class DispatchTests(ErpServer server)
{
    [Fact]
    public async Task Vehicle_with_a_default_driver_is_saved_and_loses_the_driver_when_the_driver_is_deleted()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();

        var driver = await server.SendAsync(new SaveDriverCommand(company.Id, null, new SaveDriverRequest("Ganesh", "98220 33333", "MH12 2020")), owner);
        var vehicle = await server.SendAsync(new SaveVehicleCommand(company.Id, null,
            new SaveVehicleRequest("mh 12 ab 1234", "Tempo", driver.Id, true, false, null, null, null)), owner);

        // "mh 12 ab 1234" comes back upper-cased with its spaces removed, and the default driver's
        // name is filled in from the driver id.
        Assert.Equal(("MH12AB1234", "Ganesh"), (vehicle.RegistrationNumber, vehicle.DefaultDriverName));
        // "MH-12-AB-1234" normalises to the same number, so saving it as a new vehicle (null id)
        // conflicts with the first vehicle.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new SaveVehicleCommand(company.Id, null,
            new SaveVehicleRequest("MH-12-AB-1234", null, null, true, false, null, null, null)), owner));

        await server.SendAsync(new DeleteDriverCommand(company.Id, driver.Id), owner);
        Assert.Empty(await server.SendAsync(new GetDriversQuery(company.Id), owner));
        // The vehicle survives the driver's delete; only its default driver id is cleared.
        Assert.Null(Assert.Single(await server.SendAsync(new GetVehiclesQuery(company.Id), owner)).DefaultDriverId);
    }

    [Theory]
    [InlineData("MH1", null)]
    [InlineData("MH12AB1234", "12345")]
    public async Task Vehicle_or_driver_with_a_bad_number_is_refused(string registration, string? driverPhone)
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();

        // A null phone sends the vehicle with the bad registration "MH1"; otherwise a driver is
        // saved with the bad phone "12345".
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => driverPhone is null
            ? server.SendAsync(new SaveVehicleCommand(company.Id, null, new SaveVehicleRequest(registration, null, null, true, false, null, null, null)), owner)
            : server.SendAsync(new SaveDriverCommand(company.Id, null, new SaveDriverRequest("Ganesh", driverPhone, null)), owner));
    }
}

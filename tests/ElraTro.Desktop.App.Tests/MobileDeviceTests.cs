/*
 * Signs two phones in on the server's login route under distinct device ids. One is removed
 * through the license screen's view model. Then only the removed phone is refused, with 403
 * Forbidden and its message, while the other still signs in.
 */
using System.Net;
using System.Net.Http.Json;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Tests;

/// <summary>Help › License › Mobile devices against phones signing in on the server's sign-in route.</summary>
public class MobileDeviceTests(HostFixture host) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task A_phone_removed_from_the_register_is_refused_at_its_next_sign_in()
    {
        var s = await SignedInCompany.OpenAsync(host, "Phone Traders");
        using var phone = new HttpClient { BaseAddress = new Uri(host.BaseUrl) };
        // Device id and name are the same string, so the license screen's rows can be found by
        // name.
        object SignIn(string id) => new { email = "owner", password = "OwnerStandIn2026", mobileDeviceId = id, mobileDeviceName = id };
        Assert.True((await phone.PostAsJsonAsync("api/v1/auth/login", SignIn("raju-phone-01"))).IsSuccessStatusCode);
        Assert.True((await phone.PostAsJsonAsync("api/v1/auth/login", SignIn("meena-phone-02"))).IsSuccessStatusCode);
        var license = new LicenseViewModel(new AppLicenseService(), s.Client);
        // The register must be loaded before a device row can be picked from it.
        await license.LoadMobileDevicesAsync();

        await license.RemoveMobileDeviceAsync(license.MobileDevices.Single(d => d.Name == "raju-phone-01"));

        var refused = await phone.PostAsJsonAsync("api/v1/auth/login", SignIn("raju-phone-01"));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("This phone was removed", await refused.Content.ReadAsStringAsync());
        // The phone still in the register signs in again after the removal.
        Assert.True((await phone.PostAsJsonAsync("api/v1/auth/login", SignIn("meena-phone-02"))).IsSuccessStatusCode);
    }
}

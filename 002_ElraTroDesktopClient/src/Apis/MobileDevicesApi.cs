/*
 * Extension methods on IElraTroClient list, remove and re-allow signed-in mobile devices under one
 * route base. Each call checks the response with ErpApi.EnsureSuccessAsync and its own error
 * message, then reads the returned device list. When that read yields null, the call falls back to
 * a shared empty result.
 */
using System.Net.Http.Json;
using BranoRel.Application.Features.Licensing;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// The mobile devices that have signed in — list, remove, allow back.
/// </summary>
public static class MobileDevicesApi
{
    private const string Base = "api/v1/mobile-devices";

    /// <summary>
    /// Fallback for a null body: no limit value, a count of zero, the label "not limited" and no
    /// devices, shared by all three methods.
    /// </summary>
    private static readonly MobileDevicesDto Empty = new(null, 0, "not limited", Array.Empty<MobileDeviceDto>());

    public static async Task<MobileDevicesDto> GetMobileDevicesAsync(
        this IElraTroClient c, CancellationToken ct = default)
    {
        var response = await c.HttpClient.GetAsync(Base, ct);
        await ErpApi.EnsureSuccessAsync(response, "Could not read the mobile devices", ct);
        return await ErpJson.ReadErpJsonAsync<MobileDevicesDto>(response.Content, ct) ?? Empty;
    }

    public static async Task<MobileDevicesDto> RemoveMobileDeviceAsync(
        this IElraTroClient c, Guid id, CancellationToken ct = default)
    {
        // The body is an empty object because the id in the path names the target device.
        var response = await ErpJson.PostAsErpJsonAsync(c.HttpClient, $"{Base}/{id}/remove", new { }, ct);
        await ErpApi.EnsureSuccessAsync(response, "Could not remove the phone", ct);
        return await ErpJson.ReadErpJsonAsync<MobileDevicesDto>(response.Content, ct) ?? Empty;
    }

    public static async Task<MobileDevicesDto> AllowMobileDeviceAsync(
        this IElraTroClient c, Guid id, CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(c.HttpClient, $"{Base}/{id}/allow", new { }, ct);
        await ErpApi.EnsureSuccessAsync(response, "Could not allow the phone again", ct);
        return await ErpJson.ReadErpJsonAsync<MobileDevicesDto>(response.Content, ct) ?? Empty;
    }
}

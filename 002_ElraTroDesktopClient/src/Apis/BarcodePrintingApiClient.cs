/*
 * Manages a company's barcode label profiles and barcode printer profiles through REST routes
 * under api/v1/companies/{companyId}, using the HttpClient it is given. Each method builds its
 * route from the company id and, where needed, the profile id, then sends one request.
 * EnsureSuccessAsync runs before any body is read, so a failing status ends the call before
 * deserialization. Both profile kinds use the same five operations: list, create, update, delete
 * and set-default. The routes are relative, so the injected HttpClient needs a base address.
 */
using BranoRel.Application.Features.Printing.Dtos;
using System.Net.Http.Json;

namespace ElraTro.Desktop.Client.Apis;

public class BarcodePrintingApiClient : IBarcodePrintingApi
{
    /// <summary>
    /// Held for the client's lifetime and shared by every call; this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;
    public BarcodePrintingApiClient(HttpClient http) => _http = http;

    /// <summary>
    /// A body that deserializes to null becomes an empty array, so callers can enumerate the result
    /// without a null check.
    /// </summary>
    public async Task<IReadOnlyList<BarcodeLabelProfileDto>> GetLabelProfilesAsync(Guid companyId, CancellationToken ct = default)
    {
        var response = await _http.GetAsync($"api/v1/companies/{companyId}/barcode-label-profiles", ct);
        await response.EnsureSuccessAsync();
        var profiles = await response.Content.ReadErpJsonAsync<IReadOnlyList<BarcodeLabelProfileDto>>(ct);
        return profiles ?? Array.Empty<BarcodeLabelProfileDto>();
    }

    public async Task<BarcodeLabelProfileDto> CreateLabelProfileAsync(Guid companyId, string name, string configJson, CancellationToken ct = default)
    {
        // Name and ConfigJson go as an anonymous object, so configJson travels as a plain string
        // field that this class never parses.
        var response = await _http.PostAsErpJsonAsync($"api/v1/companies/{companyId}/barcode-label-profiles", new { Name = name, ConfigJson = configJson }, ct);
        await response.EnsureSuccessAsync();
        // A success status with a null body throws InvalidOperationException, so a caller never
        // receives a null profile.
        return await response.Content.ReadErpJsonAsync<BarcodeLabelProfileDto>(ct) ?? throw new InvalidOperationException("Failed to create barcode label profile");
    }

    public async Task<BarcodeLabelProfileDto> UpdateLabelProfileAsync(Guid companyId, Guid profileId, string name, string configJson, CancellationToken ct = default)
    {
        // PUT always sends both name and configJson, so updating one means resending the current
        // value of the other.
        var response = await _http.PutAsErpJsonAsync($"api/v1/companies/{companyId}/barcode-label-profiles/{profileId}", new { Name = name, ConfigJson = configJson }, ct);
        await response.EnsureSuccessAsync();
        return await response.Content.ReadErpJsonAsync<BarcodeLabelProfileDto>(ct) ?? throw new InvalidOperationException("Failed to update barcode label profile");
    }

    public async Task DeleteLabelProfileAsync(Guid companyId, Guid profileId, CancellationToken ct = default)
    {
        // No body is read here; a success status alone counts as the result.
        var response = await _http.DeleteAsync($"api/v1/companies/{companyId}/barcode-label-profiles/{profileId}", ct);
        await response.EnsureSuccessAsync();
    }

    public async Task SetDefaultLabelProfileAsync(Guid companyId, Guid profileId, bool isDefault, CancellationToken ct = default)
    {
        // The IsDefault flag lets the same set-default route both set and clear the default.
        var response = await _http.PostAsErpJsonAsync($"api/v1/companies/{companyId}/barcode-label-profiles/{profileId}/set-default", new { IsDefault = isDefault }, ct);
        await response.EnsureSuccessAsync();
    }

    /// <summary>
    /// Works the same way as the label-profile methods above, against the printer-profile routes.
    /// </summary>
    public async Task<IReadOnlyList<BarcodePrinterProfileDto>> GetPrinterProfilesAsync(Guid companyId, CancellationToken ct = default)
    {
        var response = await _http.GetAsync($"api/v1/companies/{companyId}/barcode-printer-profiles", ct);
        await response.EnsureSuccessAsync();
        var profiles = await response.Content.ReadErpJsonAsync<IReadOnlyList<BarcodePrinterProfileDto>>(ct);
        return profiles ?? Array.Empty<BarcodePrinterProfileDto>();
    }

    public async Task<BarcodePrinterProfileDto> CreatePrinterProfileAsync(Guid companyId, string name, string configJson, CancellationToken ct = default)
    {
        var response = await _http.PostAsErpJsonAsync($"api/v1/companies/{companyId}/barcode-printer-profiles", new { Name = name, ConfigJson = configJson }, ct);
        await response.EnsureSuccessAsync();
        return await response.Content.ReadErpJsonAsync<BarcodePrinterProfileDto>(ct) ?? throw new InvalidOperationException("Failed to create barcode printer profile");
    }

    public async Task<BarcodePrinterProfileDto> UpdatePrinterProfileAsync(Guid companyId, Guid profileId, string name, string configJson, CancellationToken ct = default)
    {
        var response = await _http.PutAsErpJsonAsync($"api/v1/companies/{companyId}/barcode-printer-profiles/{profileId}", new { Name = name, ConfigJson = configJson }, ct);
        await response.EnsureSuccessAsync();
        return await response.Content.ReadErpJsonAsync<BarcodePrinterProfileDto>(ct) ?? throw new InvalidOperationException("Failed to update barcode printer profile");
    }

    public async Task DeletePrinterProfileAsync(Guid companyId, Guid profileId, CancellationToken ct = default)
    {
        var response = await _http.DeleteAsync($"api/v1/companies/{companyId}/barcode-printer-profiles/{profileId}", ct);
        await response.EnsureSuccessAsync();
    }

    public async Task SetDefaultPrinterProfileAsync(Guid companyId, Guid profileId, bool isDefault, CancellationToken ct = default)
    {
        var response = await _http.PostAsErpJsonAsync($"api/v1/companies/{companyId}/barcode-printer-profiles/{profileId}/set-default", new { IsDefault = isDefault }, ct);
        await response.EnsureSuccessAsync();
    }
}

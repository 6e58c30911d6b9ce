/*
 * Reads and saves two kinds of per-company report settings: configuration lines keyed by a report
 * key, and the GP PL head configuration list. Reads use GET on the injected HttpClient and writes
 * use a PUT through ErpJson.PutAsErpJsonAsync. Any non-success status is turned into an exception
 * by ApiException.FromAsync, which is passed CancellationToken.None so reading the error is not
 * cut off by the caller's token. Missing bodies on reads become empty collections.
 */
using System.Net.Http.Json;
using BranoRel.Application.Features.Reports.Dtos;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// This is the body PUT for one report key. Either group id may be null, and the threshold and
/// growth values default to null so callers can leave them out.
/// </summary>
public record UpsertReportConfigurationRequest(
    Guid? AccountGroupId,
    Guid? ItemGroupId,
    int? DaysThreshold = null,
    decimal? GrowthPercent = null);

public class ReportConfigurationsApiClient : IReportConfigurationsApi
{
    private readonly HttpClient _client;
    public ReportConfigurationsApiClient(HttpClient client) => _client = client;

    public async Task<ReportConfigurationsDto> GetReportConfigurationsAsync(Guid companyId, CancellationToken ct = default)
    {
        var response = await _client.GetAsync($"api/v1/companies/{companyId}/report-configurations", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get report configurations", CancellationToken.None);

        var result = await ErpJson.ReadErpJsonAsync<ReportConfigurationsDto>(response.Content, ct);
        // A null body is replaced by a configurations object holding an empty line array, so
        // callers never receive null.
        return result ?? new ReportConfigurationsDto(Array.Empty<ReportConfigurationLineDto>());
    }

    public async Task<ReportConfigurationLineDto> UpsertReportConfigurationAsync(Guid companyId, string reportKey, UpsertReportConfigurationRequest request, CancellationToken ct = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/report-configurations/{reportKey}", request, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to update report configuration for " + reportKey, CancellationToken.None);
        
        // Unlike the read methods, a null body on save is not replaced with a default. It raises
        // InvalidOperationException instead.
        return await ErpJson.ReadErpJsonAsync<ReportConfigurationLineDto>(response.Content, ct) 
               ?? throw new InvalidOperationException("Empty response when saving report configuration");
    }

    public async Task<IReadOnlyList<GpPlHeadConfigDto>> GetGpPlConfigAsync(Guid companyId, CancellationToken ct = default)
    {
        var response = await _client.GetAsync($"api/v1/companies/{companyId}/reports/gp-pl/config", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get GP PL head configuration", CancellationToken.None);

        var result = await ErpJson.ReadErpJsonAsync<IReadOnlyList<GpPlHeadConfigDto>>(response.Content, ct);
        return result ?? Array.Empty<GpPlHeadConfigDto>();
    }

    public async Task<bool> UpdateGpPlConfigAsync(Guid companyId, List<UpdateGpPlHeadConfigRequest> request, CancellationToken ct = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/reports/gp-pl/config", request, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to update GP PL head configuration", CancellationToken.None);

        // Any failing status has already thrown above, so this returns true or the method throws.
        return response.IsSuccessStatusCode;
    }
}

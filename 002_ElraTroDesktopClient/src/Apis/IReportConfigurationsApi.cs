/*
 * Reads and upserts a company's per-report configuration lines, and reads and updates the GP/PL
 * head configuration.
 */
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Commands;
using BranoRel.Application.Features.Reports.Queries;

namespace ElraTro.Desktop.Client.Apis;

public interface IReportConfigurationsApi
{
    Task<ReportConfigurationsDto> GetReportConfigurationsAsync(Guid companyId, CancellationToken ct = default);
    /// <summary>
    /// The report key comes as a separate string argument beside the request body.
    /// </summary>
    Task<ReportConfigurationLineDto> UpsertReportConfigurationAsync(Guid companyId, string reportKey, UpsertReportConfigurationRequest request, CancellationToken ct = default);

    Task<IReadOnlyList<GpPlHeadConfigDto>> GetGpPlConfigAsync(Guid companyId, CancellationToken ct = default);
    /// <summary>
    /// Sends the full list of head updates in one call and returns a bool.
    /// </summary>
    Task<bool> UpdateGpPlConfigAsync(Guid companyId, List<UpdateGpPlHeadConfigRequest> request, CancellationToken ct = default);
}

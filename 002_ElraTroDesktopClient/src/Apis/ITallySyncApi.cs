/*
 * Declares per-company calls for a Tally link: enabling sync, reading license status and
 * configuration, and testing a server URL. It also covers running a sync, cleaning up duplicate
 * vouchers, reading logs and summaries, and exporting data or XML back to Tally.
 * GetSyncableCompaniesAsync is the only call not scoped by companyId.
 */
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Application.Features.TallyImport.Queries;

namespace ElraTro.Desktop.Client.Apis;

public interface ITallySyncApi
{
    Task<IReadOnlyList<SyncableCompanyDto>> GetSyncableCompaniesAsync(bool onlyConfigured = false, CancellationToken ct = default);
    Task<TallySyncConfigurationDto>   EnableSyncAsync(Guid companyId, bool enabled = true, string? tallyCompanyName = null, CancellationToken ct = default);

    /// <summary>Tally Gateway + sync eligibility for a company (one- or two-way as enabled).</summary>
    Task<TallyLicenseStatusDto>       GetLicenseStatusAsync(Guid companyId, CancellationToken ct = default);
    Task<TallySyncConfigurationDto>   GetConfigurationAsync(Guid companyId, CancellationToken ct = default);
    Task<TallySyncConfigurationDto>   UpdateConfigurationAsync(Guid companyId, UpdateTallySyncConfigurationDto dto, CancellationToken ct = default);
    Task<TallyConnectionTestResultDto> TestConnectionAsync(Guid companyId, string tallyServerUrl, CancellationToken ct = default);
    /// <summary>
    /// syncType is a free string defaulting to "Full", and the optional dates here are DateTime
    /// rather than DateOnly as in the import calls.
    /// </summary>
    Task<TallySyncExecutionResultDto> SyncNowAsync(Guid companyId, string syncType = "Full", DateTime? fromDate = null, DateTime? toDate = null, CancellationToken ct = default);
    /// <summary>
    /// dryRun defaults to true, so an explicit false is needed to request a real cleanup run.
    /// </summary>
    Task<DuplicateVoucherCleanupResultDto> CleanupDuplicateVouchersAsync(Guid companyId, bool dryRun = true, CancellationToken ct = default);
    Task<IReadOnlyList<TallySyncLogDto>> GetLogsAsync(Guid companyId, int limit = 50, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, and logId is optional.
    /// </summary>
    Task<TallySyncSummaryReportDto?> GetSummaryReportAsync(Guid companyId, Guid? logId = null, CancellationToken ct = default);

    Task<TallyExportSummaryDto>        GetExportSummaryAsync (Guid companyId, CancellationToken ct = default);
    Task<TallyExportExecutionResultDto> ExportToTallyAsync(Guid companyId, PushToTallyRequestDto request, CancellationToken ct = default);
    /// <summary>
    /// exportType is a string defaulting to "All", and both flags default to false.
    /// </summary>
    Task<TallyExportXmlFileDto>        DownloadXmlAsync(Guid companyId, string exportType = "All", DateTime? fromDate = null, DateTime? toDate = null, bool withoutInventory = false, bool includeImported = false, CancellationToken ct = default);
}

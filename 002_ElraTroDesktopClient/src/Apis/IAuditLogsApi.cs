/*
 * Reads a company's audit trail as paged, filtered entries, lists the entity names that can be
 * filtered on, and gets change summaries.
 */
using BranoRel.Application.Features.AuditLogs.Dtos;
using BranoRel.Application.Features.AuditLogs.Queries;

namespace ElraTro.Desktop.Client.Apis;

public interface IAuditLogsApi
{
    /// <summary>
    /// Every filter is optional; paging starts at page 1 with 50 entries per page.
    /// </summary>
    Task<AuditLogPageDto> GetAuditLogsAsync(
        Guid companyId,
        Guid? userId = null,
        string? entityName = null,
        string? action = null,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        int page = 1,
        int pageSize = 50,
        CancellationToken ct = default);

    Task<IReadOnlyList<string>> GetEntityNamesAsync(Guid companyId, CancellationToken ct = default);

    /// <summary>
    /// majorPercent defaults to 10, alongside onlyMajor, which defaults to false.
    /// </summary>
    Task<AuditChangesDto> GetChangesAsync(
        Guid companyId,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        string? entityName = null,
        bool onlyMajor = false,
        decimal majorPercent = 10m,
        CancellationToken ct = default);
}

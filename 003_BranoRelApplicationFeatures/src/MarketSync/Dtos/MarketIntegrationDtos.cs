/*
 * Immutable records for market integration: a connection test outcome, one sync run's result
 * counts, and a stored sync log entry.
 */
namespace BranoRel.Application.Features.MarketSync.Dtos;

public record MarketConnectionTestResultDto(bool Success, string Message, int ResponseStatusCode, long LatencyMs);

public record MarketSyncExecutionResultDto(Guid LogId, bool Success, string Status, string Module, string Direction, int RecordsProcessed, int RecordsSucceeded, int RecordsFailed, string Message, string DetailsJson);

/// <summary>
/// EndTime, ErrorMessage and DetailsJson are nullable here, unlike the non-nullable Message and
/// DetailsJson in the execution result.
/// </summary>
public record MarketSyncLogDto(
    Guid Id,
    Guid CompanyId,
    string TriggerType,
    string SyncModule,
    string Direction,
    DateTime StartTime,
    DateTime? EndTime,
    string Status,
    int RecordsProcessed,
    int RecordsSucceeded,
    int RecordsFailed,
    string? ErrorMessage,
    string? DetailsJson);

using System;

namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// DTO for a sync log entry.
/// </summary>
public record TallySyncLogDto(
    Guid Id,
    Guid CompanyId,
    string TriggerType,
    string SyncType,
    DateTime StartTime,
    DateTime? EndTime,
    string Status,
    int MastersCreated,
    int MastersSkipped,
    int VouchersCreated,
    int VouchersSkipped,
    string? ErrorMessage,
    string? DetailsJson
);

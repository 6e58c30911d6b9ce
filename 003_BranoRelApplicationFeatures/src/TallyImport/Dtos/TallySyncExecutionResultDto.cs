using System.Collections.Generic;

namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// Result of a sync execution.
/// </summary>
public record TallySyncExecutionResultDto(
    bool Success,
    string TriggerType,
    string SyncType,
    int MastersCreated,
    int MastersSkipped,
    int VouchersCreated,
    int VouchersSkipped,
    string? ErrorMessage,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<DateBatchSummaryDto>? DateBatches = null
);

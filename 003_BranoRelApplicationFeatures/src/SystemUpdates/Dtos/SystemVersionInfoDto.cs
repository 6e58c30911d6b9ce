namespace BranoRel.Application.Features.SystemUpdates.Dtos;

// Current version, whether an update is running, and last-updated metadata.
public record SystemVersionInfoDto(
    string CurrentVersion,
    string NextSuggestedVersion,
    DateTimeOffset? LastUpdatedUtc,
    string? LastUpdatedBy,
    int TotalUpdatesCount,
    bool IsUpdateInProgress,
    SystemUpdateJobDto? ActiveJob);

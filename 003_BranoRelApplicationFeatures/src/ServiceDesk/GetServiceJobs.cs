using BranoRel.Domain.Entities.Service;
using MediatR;

namespace BranoRel.Application.Features.ServiceDesk;

/// <summary>
/// Dashboard counts for the job list; FiberActive is a double, unlike the integer counts, so it can
/// carry fractional fibre metres.
/// </summary>
public sealed record ServiceDeskSummaryDto(
    int Total,
    int ManualActive,
    int AutomatedActive,
    int CompletedToday,
    int Critical,
    double FiberActive);

public sealed record ServiceJobListItemDto(
    Guid Id,
    string No,
    Guid CustomerId,
    string Client,
    string Ref,
    string Type,
    ServiceJobStatus Status,
    string StatusLabel,
    int Progress,
    string Tech,
    ServiceJobPriority PriorityEnum,
    string Priority,
    DateTimeOffset? ScheduledAtUtc,
    string Time,
    decimal EstimatedFiberMeters,
    bool IsAutomated,
    Guid? AutomationSeriesId,
    decimal AutomationMeterCostTl,
    string Notes,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Truncated flags that Items holds fewer jobs than matched, so the client should not treat the
/// list as complete.
/// </summary>
public sealed record ServiceJobListDto(
    ServiceDeskSummaryDto Summary,
    IReadOnlyList<ServiceJobListItemDto> Items,
    bool Truncated);

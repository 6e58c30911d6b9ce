namespace BranoRel.Application.Features.Notifications.Reminders;

/// <summary>
/// A finished batch — how many were sent, skipped and failed, with each party's outcome.
/// </summary>
/// <param name="StopReason">Why the batch stopped early; empty when it ran the list out.</param>
public record SendOutstandingRemindersResultDto(
    int Sent, int Skipped, int Failed,
    IReadOnlyList<OutstandingReminderResultDto> Results,
    string? StopReason);

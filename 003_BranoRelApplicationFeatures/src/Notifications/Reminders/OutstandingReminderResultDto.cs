namespace BranoRel.Application.Features.Notifications.Reminders;

/// <summary>One party's outcome — sent, skipped and why, or failed and why.</summary>
/// <param name="Status"><c>sent</c>, <c>skipped</c> or <c>failed</c>.</param>
/// <param name="Error">Why the party was skipped or failed.</param>
public record OutstandingReminderResultDto(
    Guid LedgerId, string PartyName, string? Phone, decimal Amount,
    string Status,
    string? Error);

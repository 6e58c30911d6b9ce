namespace BranoRel.Application.Features.Notifications.Dtos;

/// <summary>One in-app notification as the party portal lists it.</summary>
public record PartyNotificationDto(
    Guid Id,
    string Title,
    string Message,
    DateTimeOffset CreatedAtUtc,
    bool IsRead,
    Guid? VoucherId,
    Guid? OfferId);

/// <summary>The newest in-app notifications of a party and how many of all of them are unread.</summary>
public record PartyNotificationsDto(
    IReadOnlyList<PartyNotificationDto> Items,
    int UnreadCount);

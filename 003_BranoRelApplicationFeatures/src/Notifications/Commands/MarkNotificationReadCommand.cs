/*
 * Request to mark one notification as read, identified only by its id.
 */
using MediatR;

namespace BranoRel.Application.Features.Notifications.Commands;

public record MarkNotificationReadCommand(Guid NotificationId) : IRequest;

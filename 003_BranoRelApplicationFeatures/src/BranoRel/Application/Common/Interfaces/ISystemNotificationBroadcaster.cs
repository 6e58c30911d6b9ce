/*
 * Sends one system notification DTO asynchronously, with an optional cancellation token.
 */
using BranoRel.Application.Features.SystemUpdates.Dtos;

namespace BranoRel.Application.Common.Interfaces;

public interface ISystemNotificationBroadcaster
{
    Task BroadcastAsync(SystemNotificationDto notification, CancellationToken cancellationToken = default);
}

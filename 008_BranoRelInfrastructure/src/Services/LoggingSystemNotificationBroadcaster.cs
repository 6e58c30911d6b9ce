using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.SystemUpdates.Dtos;
using Microsoft.Extensions.Logging;

namespace BranoRel.Infrastructure.Services;

/// <summary>
/// The server has no push channel to its clients (no hub, no client listener), so a system
/// notification goes to the server log, where the operator of the host sees it.
/// </summary>
public class LoggingSystemNotificationBroadcaster : ISystemNotificationBroadcaster
{
    private readonly ILogger<LoggingSystemNotificationBroadcaster> _logger;

    public LoggingSystemNotificationBroadcaster(ILogger<LoggingSystemNotificationBroadcaster> logger) => _logger = logger;

    public Task BroadcastAsync(SystemNotificationDto notification, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "System notification {Type} for job {JobId} ({Version}, {CurrentStep}) by {UserName}: {Message}",
            notification.Type, notification.JobId, notification.Version, notification.CurrentStep,
            notification.InitiatedByUserName, notification.Message);
        return Task.CompletedTask;
    }
}

using ElraTro.Desktop.Client.Models;
using System;

namespace ElraTro.Desktop.Client.Models
{
    /// <summary>
    /// Data structure used for network transmission (Pushing/Pulling)
    /// </summary>
    public record SyncEnvelope(
        long ServerSequence, 
        Guid CompanyId,
        string EntityName,
        Guid EntityId,
        SyncOperation Operation,
        string PayloadJson,
        DateTimeOffset ServerModifiedUtc,
        Guid LastModifiedByDeviceId);

    /// <summary>
    /// Tracks device identity and token state.
    /// </summary>
    public record SyncDeviceRegistration(
        Guid DeviceId,
        string MachineName,
        string DeviceLabel,
        DateTimeOffset RegisteredAtUtc,
        bool IsActive,
        string AccessToken
    );
}

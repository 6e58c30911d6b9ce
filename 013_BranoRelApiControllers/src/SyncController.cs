namespace BranoRel.Api.Controllers;

// The SyncController itself (device registration with its in-memory register, pull, push, bootstrap)
// stands in SyncController.Actions.cs; these are the bodies it takes and returns.

public record RegisterDeviceApiRequest(string MachineName, string DeviceLabel);

/// <summary>
/// Registration response that hands the issued access token back with the device details.
/// </summary>
public record SyncDeviceRegistrationApiResponse(
    Guid DeviceId, string MachineName, string DeviceLabel,
    DateTimeOffset RegisteredAtUtc, bool IsActive, string AccessToken);

using ElraTro.Desktop.Client.Models;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// Devices are listed per tenant, while change pulls are made per company.
/// </summary>
public interface ISyncApi
{
    /// <summary>List devices registered against the current tenant.</summary>
    Task<IReadOnlyList<SyncDeviceRegistration>> GetDevicesAsync(CancellationToken ct = default);

    /// <summary>Register (or upsert) this device with the server.</summary>
    Task<SyncDeviceRegistration> RegisterDeviceAsync(string machineName, string? deviceLabel = null, CancellationToken ct = default);

    /// <summary>Revoke a device so its pull/push requests start failing.</summary>
    Task<bool> RevokeDeviceAsync(Guid deviceId, CancellationToken ct = default);

    /// <summary>Pull change-log entries with SequenceNumber &gt; afterSequence.</summary>
    Task<SyncPullResponse?> PullChangesAsync(Guid companyId, long afterSequence = 0, int limit = 500, CancellationToken ct = default);

    /// <summary>Push locally-queued changes to the server, receive ack + conflicts.</summary>
    Task<SyncPushResponse?> PushChangesAsync(SyncPushRequest request, CancellationToken ct = default);

    /// <summary>
    /// Download the full-snapshot bootstrap JSON for the given company.
    /// Returns raw JSON text so the caller can stream it to a file.
    /// </summary>
    Task<string> GetBootstrapSnapshotAsync(Guid companyId, CancellationToken ct = default);
}

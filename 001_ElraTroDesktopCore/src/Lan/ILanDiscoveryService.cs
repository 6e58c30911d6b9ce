/*
 * Declares LAN discovery: announcing this server's advertisement, listening for other servers'
 * announcements, probing a host and port, and listing this machine's IPv4 addresses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElraTro.Desktop.Core.Lan;

/// <summary>
/// Announces this server and finds others on the LAN (see <see cref="LanDiscoveryService"/>).
/// </summary>
public interface ILanDiscoveryService
{
    event Action<LanServerAdvertisement>? ServerDiscovered;

    /// <summary>
    /// Broadcasting and listening share the default port 37749, so a sender and a listener both
    /// left on defaults meet.
    /// </summary>
    Task StartBroadcastingAsync(LanServerAdvertisement advertisement, int broadcastPort = 37749, CancellationToken ct = default);
    Task StopBroadcastingAsync();
    Task StartListeningAsync(int broadcastPort = 37749, Action<LanServerAdvertisement>? onDiscovered = null, CancellationToken ct = default);
    Task StopListeningAsync();
    Task<bool> ProbeServerAsync(string host, int port, int timeoutMs = 2000, CancellationToken ct = default);
    IReadOnlyList<string> GetLocalIPv4Addresses();
}

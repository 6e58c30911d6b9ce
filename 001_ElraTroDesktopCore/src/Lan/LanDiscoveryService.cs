/*
 * Advertises this server over UDP and collects advertisements from other servers on one shared
 * port. Broadcasting runs a background loop that re-stamps the advertisement, serialises it as
 * UTF-8 JSON, and sends it to the broadcast address and to loopback every two seconds. Listening
 * runs a second loop that parses incoming packets and merges them into a locked list, raising
 * events only for servers not seen before. Each Start method first cancels its previous loop
 * through the matching Stop method. Each loop is owned by a cancellation source linked to the
 * caller's token, so cancelling either one ends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Lan;

/// <summary>
/// Announces this server and finds others on the LAN by UDP broadcast.
/// </summary>
public class LanDiscoveryService : ILanDiscoveryService, IAsyncDisposable
{
    /// <summary>
    /// Written by the listen loop and read through DiscoveredServers; every access goes through
    /// _lock.
    /// </summary>
    private readonly List<LanServerAdvertisement> _discoveredServers = new();
    private readonly object _lock = new();

    private CancellationTokenSource? _broadcastCts;
    private Task? _broadcastTask;
    private CancellationTokenSource? _listenCts;
    private Task? _listenTask;

    public IReadOnlyList<LanServerAdvertisement> DiscoveredServers
    {
        get
        {
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate it while the listener keeps updating
                // the list.
                return _discoveredServers.ToList();
            }
        }
    }

    public event Action<LanServerAdvertisement>? ServerDiscovered;

    public Task StartBroadcastingAsync(LanServerAdvertisement advertisement, int broadcastPort = 37749, CancellationToken ct = default)
    {
        // Cancels any running broadcast loop before its token source is replaced. The returned
        // task is already complete, so discarding it loses nothing.
        _ = StopBroadcastingAsync();

        // Linked to ct, so the loop ends when either the caller's token or StopBroadcastingAsync
        // cancels.
        _broadcastCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _broadcastCts.Token;

        _broadcastTask = Task.Run(async () =>
        {
            using var client = new UdpClient();
            client.EnableBroadcast = true;
            var endpoint = new IPEndPoint(IPAddress.Broadcast, broadcastPort);
            var loopbackEndpoint = new IPEndPoint(IPAddress.Loopback, broadcastPort);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The with expression copies the record with a fresh timestamp for every send
                    // and leaves the caller's advertisement unchanged.
                    var updatedAdvert = advertisement with { BroadcastTimeUtc = DateTimeOffset.UtcNow };
                    var json = System.Text.Json.JsonSerializer.Serialize(updatedAdvert);
                    var bytes = System.Text.Encoding.UTF8.GetBytes(json);

                    await client.SendAsync(bytes, bytes.Length, endpoint);
                    // Also send to loopback so listeners on this machine see it
                    await client.SendAsync(bytes, bytes.Length, loopbackEndpoint);
                }
                catch (ObjectDisposedException)
                {
                    // A disposed client ends the loop. Any other send failure falls through to the
                    // delay and is retried on the next pass.
                    break;
                }
                catch (Exception)
                {
                    // Handle individual socket send errors silently
                }

                try
                {
                    // The delay observes the token, so a stop takes effect during the two-second
                    // wait instead of after it.
                    await Task.Delay(2000, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }, token);

        // Returns as soon as the loop has been started; the loop itself is not awaited.
        return Task.CompletedTask;
    }

    public Task StopBroadcastingAsync()
    {
        if (_broadcastCts != null)
        {
            _broadcastCts.Cancel();
            _broadcastCts.Dispose();
            _broadcastCts = null;
        }
        // The task reference is dropped without being awaited; the loop exits once it sees the
        // cancelled token.
        _broadcastTask = null;
        return Task.CompletedTask;
    }

    public Task StartListeningAsync(int broadcastPort = 37749, Action<LanServerAdvertisement>? onDiscovered = null, CancellationToken ct = default)
    {
        _ = StopListeningAsync();

        _listenCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _listenCts.Token;

        _listenTask = Task.Run(async () =>
        {
            using var listener = new UdpClient();
            // Set before Bind, this lets other sockets on this machine bind the same port.
            listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Client.Bind(new IPEndPoint(IPAddress.Any, broadcastPort));

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Passing the token makes a stop throw OperationCanceledException here, which
                    // ends the loop below.
                    var result = await listener.ReceiveAsync(token);
                    var json = System.Text.Encoding.UTF8.GetString(result.Buffer);
                    // A packet that is not valid JSON throws here and is skipped by the general
                    // catch. A JSON literal null yields null and is ignored.
                    var adv = System.Text.Json.JsonSerializer.Deserialize<LanServerAdvertisement>(json);

                    if (adv != null)
                    {
                        var isNew = false;
                        lock (_lock)
                        {
                            // A packet matches an entry with the same InstanceId, or one with the
                            // same host name and port. For example, a server restarted on host A
                            // port 5000 with a new instance id replaces its old entry instead of
                            // being added a second time.
                            var existing = _discoveredServers.FindIndex(s => s.InstanceId == adv.InstanceId || (s.HostName == adv.HostName && s.Port == adv.Port));
                            if (existing >= 0)
                            {
                                // Repeat packets only refresh the stored advertisement, including
                                // its BroadcastTimeUtc, and raise no event.
                                _discoveredServers[existing] = adv;
                            }
                            else
                            {
                                _discoveredServers.Add(adv);
                                isNew = true;
                            }
                        }

                        // Both callbacks run outside the lock, on the listen loop's background
                        // thread.
                        if (isNew)
                        {
                            onDiscovered?.Invoke(adv);
                            ServerDiscovered?.Invoke(adv);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception)
                {
                    // Ignore malformed packets
                }
            }
        }, token);

        return Task.CompletedTask;
    }

    public Task StopListeningAsync()
    {
        if (_listenCts != null)
        {
            _listenCts.Cancel();
            _listenCts.Dispose();
            _listenCts = null;
        }
        _listenTask = null;
        return Task.CompletedTask;
    }

    public async Task<bool> ProbeServerAsync(string host, int port, int timeoutMs = 2000, CancellationToken ct = default)
    {
        try
        {
            using var tcpClient = new TcpClient();
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout source is linked to ct, so the connect is bounded by timeoutMs and by
            // the caller's token. A timeout, refusal or cancellation throws and makes the method
            // return false.
            timeoutCts.CancelAfter(timeoutMs);

            await tcpClient.ConnectAsync(host, port, timeoutCts.Token).AsTask();
            return tcpClient.Connected;
        }
        catch
        {
            return false;
        }
    }

    public IReadOnlyList<string> GetLocalIPv4Addresses()
    {
        var ips = new List<string>();
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var ni in interfaces)
            {
                // Only interfaces that are up and not loopback are considered, and of their
                // unicast addresses only IPv4 ones are kept.
                if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    var props = ni.GetIPProperties();
                    foreach (var uni in props.UnicastAddresses)
                    {
                        if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ips.Add(uni.Address.ToString());
                        }
                    }
                }
            }
        }
        catch
        {
            // Ignore network enumeration failures
        }

        // When nothing was found or enumeration failed, the loopback address is used, so the list
        // is never empty.
        if (ips.Count == 0)
        {
            ips.Add("127.0.0.1");
        }

        return ips;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels both loops; neither loop task is awaited here.
        await StopBroadcastingAsync();
        await StopListeningAsync();
        GC.SuppressFinalize(this);
    }
}

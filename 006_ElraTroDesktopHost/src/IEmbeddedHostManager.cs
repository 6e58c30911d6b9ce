namespace ElraTro.Desktop.Host;

/// <summary>
/// Runs the API host inside the Desktop process.
/// </summary>
public interface IEmbeddedHostManager : IAsyncDisposable
{
    string BaseUrl { get; }
    int Port { get; }
    bool IsRunning { get; }
    bool IsListeningOnAllInterfaces { get; }
    /// <summary>
    /// Port 0 presumably lets the host choose a port. The returned string is likely the base URL.
    /// Listening on all interfaces opens the API beyond this computer.
    /// </summary>
    Task<string> StartAsync(int port = 0, string? connectionString = null,
        bool listenOnAllInterfaces = false, CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}

/*
 * Runs TallyServer.dll as a child dotnet process on a loopback port, with one company open, and
 * publishes its address as Url. Startup waits until the port accepts TCP connections. Shutdown
 * kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ElraTro.Desktop.SyncCenter.Tests;

/// <summary>The Tally stand-in (stubs/TallyServer) on a free loopback port, with one company open.</summary>
public sealed class TallyStubFixture : IAsyncLifetime
{
    public const string OpenCompany = "Stub Traders";
    private Process? _process;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Binding port 0 lets the OS pick a free port. The listener is stopped right away so the
        // child process can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        // TallyServer.dll is expected in the test output folder beside this assembly.
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "TallyServer.dll"), "--urls", Url, "--company", OpenCompany },
            RedirectStandardOutput = true,
        })!;
        // Reading the redirected output keeps the child from blocking once the pipe fills.
        _process.BeginOutputReadLine();
        // Up to 100 tries 100 ms apart, about 10 seconds. If none connects, the loop ends without
        // an error and tests fail on their first call.
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, port); return; }
            catch (SocketException) { await Task.Delay(100); }
        }
    }

    public Task DisposeAsync()
    {
        _process?.Kill();
        _process?.Dispose();
        return Task.CompletedTask;
    }
}

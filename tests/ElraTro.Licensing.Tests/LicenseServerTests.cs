/*
 * Checks that LicenseApiClient turns a failed connection into a response with no licence and an
 * error message, instead of an exception.
 */
using System.Net;
using System.Net.Sockets;
using ElraTro.Licensing;

namespace ElraTro.Licensing.Tests;

public class LicenseServerTests
{
    [Fact]
    public async Task An_unreachable_test_server_gives_an_error_with_the_test_server_hint()
    {
        // A loopback port that nothing listens on: taken, then released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // The client gets a five-second limit. Whatever the failure, activation must return a null
        // License and an error that starts with the reachability message and names the test
        // licence server.
        using var api = new LicenseApiClient(url, TimeSpan.FromSeconds(5));
        var response = await api.ActivateAsync(new ActivationRequest { LicenseKey = "ERPC-ABCDE-12345-FGHIJ-67890", Machine = MachineFingerprint.Collect() });

        Assert.Null(response.License);
        Assert.StartsWith("Could not reach the license server", response.Error);
        Assert.Contains("test licence server", response.Error);
    }
}

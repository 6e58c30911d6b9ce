using ElraTro.Desktop.Host;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// Points the typed client's requests at the embedded server wherever it actually listens: the
/// client is configured with one loopback address, while the host picks its port when started
/// (a free port, or the one set on the server console). Requests to other addresses (a LAN
/// server) and requests made while the host is stopped pass unchanged.
/// </summary>
public sealed class EmbeddedHostAddressHandler(IEmbeddedHostManager host, string configuredBaseUrl) : DelegatingHandler
{
    private readonly Uri _configured = new(configuredBaseUrl);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (host.IsRunning && request.RequestUri is { } uri
            && Uri.Compare(uri, _configured, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
            request.RequestUri = new Uri(new Uri(host.BaseUrl), uri.PathAndQuery);
        return base.SendAsync(request, cancellationToken);
    }
}

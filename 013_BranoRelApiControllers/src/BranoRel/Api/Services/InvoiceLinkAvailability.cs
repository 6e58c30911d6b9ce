using Microsoft.AspNetCore.Http;

namespace BranoRel.Api.Services;

/// <summary>Whether this server can hand out receipt links that a phone outside can open.</summary>
public static class InvoiceLinkAvailability
{
    /// <summary>One message used by both the desktop button and the web warning, so the
    /// explanation never drifts between the two.</summary>
    public const string NotCloud =
        "Invoice PDF links work only when ElraTro runs on a cloud server (VPS) with an https " +
        "address - the customer's phone cannot reach a server on this PC or office network.";

    /// <summary>
    /// Decides from this request's own address. A loopback or LAN address means the link
    /// cannot leave the network, so it is refused. Behind a reverse proxy the public scheme
    /// arrives in the X-Forwarded-Proto header.
    ///
    /// PublicLinks:BaseUrl, when set, is authoritative - useful when the same instance is
    /// reachable both inside the office and publicly, or behind a proxy that rewrites the host.
    /// </summary>
    public static Result Check(Microsoft.Extensions.Configuration.IConfiguration configuration, HttpRequest request)
    {
        // Only the literal "false" (any case) switches links off; a missing or other value leaves
        // them on.
        if (string.Equals(configuration["InvoiceLinks:Enabled"], "false", StringComparison.OrdinalIgnoreCase))
            return new Result(false, null, "Invoice PDF links are switched off on this server.");

        // A desktop install has no browser traffic, so never decide availability from this
        // incoming request.
        if (string.Equals(configuration["Hosting:Desktop"], "true", StringComparison.OrdinalIgnoreCase))
            return new Result(false, null, NotCloud);

        var configured = configuration["PublicLinks:BaseUrl"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // A configured address is still refused unless it is absolute https with a public
            // host, so a misconfiguration fails closed.
            if (!Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps || !IsPublicHost(uri.Host))
                return new Result(false, null, "PublicLinks:BaseUrl must be the server's public https address.");
            // Authority only: a stray path or query in the configured value must not end up
            // embedded in every link minted from it.
            return new Result(true, uri.GetLeftPart(UriPartial.Authority), null);
        }

        var forwardedProto = request.Headers["X-Forwarded-Proto"].ToString();
        var https = request.IsHttps ||
                    forwardedProto.Split(',')[0].Trim().Equals("https", StringComparison.OrdinalIgnoreCase);
        var host = request.Host;
        if (!https || !host.HasValue || !IsPublicHost(host.Host))
            return new Result(false, null, NotCloud);

        // host.Value keeps any port, e.g. "example.com:8443".
        return new Result(true, "https://" + host.Value, null);
    }

    public static bool IsPublicHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        // Brackets are stripped so "[::1]" parses as an IPv6 address.
        host = host.Trim().Trim('[', ']');

        // No DNS for these, or they name this machine, so no phone can reach them.
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".lan", StringComparison.OrdinalIgnoreCase))
            return false;

        if (System.Net.IPAddress.TryParse(host, out var address))
        {
            if (System.Net.IPAddress.IsLoopback(address)) return false;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                return !address.IsIPv6LinkLocal && !address.IsIPv6SiteLocal && !address.IsIPv6UniqueLocal &&
                       !address.Equals(System.Net.IPAddress.IPv6Any);

            // RFC 1918, loopback 127/8, link-local 169.254/16, "this network" 0.0.0.0/8 and
            // CGNAT 100.64/10 (reachable only through the same tailnet/NAT, not the internet).
            var b = address.GetAddressBytes();
            return b[0] != 10 && b[0] != 127 && b[0] != 0 &&
                   !(b[0] == 172 && b[1] >= 16 && b[1] <= 31) &&
                   !(b[0] == 192 && b[1] == 168) &&
                   !(b[0] == 169 && b[1] == 254) &&
                   !(b[0] == 100 && b[1] >= 64 && b[1] <= 127);
        }

        // A dotless name such as an intranet machine name has no public DNS entry, so it is
        // treated as not public.
        return host.Contains('.');
    }

    public sealed record Result(bool Available, string? BaseUrl, string? Reason);
}

using Asp.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Identity beacon of a ConnectERP server, consumed by the client's add-server screen to tell a genuine
/// API apart from any other web server.
/// <para>
/// This endpoint is deliberately unauthenticated: discovery must be able to identify a server that the
/// user has not signed into yet. It discloses nothing sensitive — the product name, the build version
/// and the server clock — and it accepts no request data at all.
/// </para>
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/app-info")]
[AllowAnonymous]
[EnableRateLimiting("auth")]
public class AppInfoController : BaseApiController
{
    /// <summary>The product identity surfaced to clients during server discovery.</summary>
    public const string ProductName = "ConnectERP";

    [HttpGet]
    [ProducesResponseType(typeof(AppInfoDto), StatusCodes.Status200OK)]
    public ActionResult<AppInfoDto> Get()
    {
        // Takes the clock here so Describe stays deterministic under test.
        return Ok(Describe(DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Builds the beacon from the product name, the API assembly's own version and the server clock.
    /// Split out from the action so discovery can be verified without standing up the host.
    /// </summary>
    public static AppInfoDto Describe(DateTimeOffset now)
    {
        var version = typeof(AppInfoController).Assembly.GetName().Version;

        // Falls back to "unknown" instead of failing, so discovery still answers when no version
        // is stamped.
        return new AppInfoDto(
            ProductName,
            version is null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}",
            now);
    }
}

/// <param name="Product">
/// Identifies the peer as a ConnectERP server rather than just "something that answers on a port".
/// </param>
/// <param name="Version">The running API build, surfaced so support can tell which release a tenant is on.</param>
/// <param name="ServerTimeUtc">The server clock, returned alongside so the client can sanity-check its own.</param>
public sealed record AppInfoDto(string Product, string Version, DateTimeOffset ServerTimeUtc);

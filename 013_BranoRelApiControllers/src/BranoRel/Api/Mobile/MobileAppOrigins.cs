namespace BranoRel.Api.Mobile;

/// <summary>
/// Origins the native ConnectErp mobile app's WebView sends as its <c>Origin</c> header, added on top of the configured allowed origins only when the mobile app is allowed.
///
/// Capacitor (the app's wrapper) serves its bundled web assets from a fixed virtual origin, so the app's API calls reach the server as cross-origin requests from that origin.
/// </summary>
public static class MobileAppOrigins
{
    public const string Host = "app.connecterp.mobile";

    /// <summary>
    /// The virtual app origin over both schemes Capacitor can use - HTTPS (Android) and the custom <c>capacitor://</c> scheme (iOS).
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        $"https://{Host}",
        $"capacitor://{Host}",
    };

    /// <summary>
    /// <paramref name="configured"/> with the mobile app origins added when <paramref name="allowMobileApp"/> is on. Blank/whitespace entries are dropped and the result is whitespace- and trailing-slash-trimmed, order-preserving, case-insensitively de-duplicated.
    /// </summary>
    public static string[] With(IEnumerable<string> configured, bool allowMobileApp)
    {
        // The app origins are appended after the configured ones, so a configured duplicate keeps
        // its place and spelling.
        var combined = allowMobileApp ? configured.Concat(All) : configured;
        return combined
            .Where(o => !string.IsNullOrWhiteSpace(o))
            .Select(o => o.Trim().TrimEnd('/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}

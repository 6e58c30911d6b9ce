using System.Net;

namespace ElraTro.Desktop.Client;

/// <summary>
/// Thrown by the Desktop client for a failed API call. Carries the HTTP status and the raw
/// response body so a handler can tell "wrong password" (400/401) apart from "server down"
/// and show a specific message instead of a blanket one.
/// </summary>
public class ApiException : Exception
{
    public HttpStatusCode StatusCode { get; }

    /// <summary>The raw response body as returned by the server (typically a JSON ApiError).</summary>
    public string? Details { get; }

    /// <summary>The short human reason from the original exception, for building a specific message.</summary>
    public string? Context { get; }

    /// <summary>
    /// The base message is the readable text, while Context keeps the caller's short reason and
    /// Details keeps the raw body, so handlers can rebuild a specific message.
    /// </summary>
    public ApiException(HttpStatusCode statusCode, string message, string? details = null)
        : base(ErpApi.Readable(statusCode, message, details)) // friendly top-level message
    {
        StatusCode = statusCode;
        Details = details;
        Context = message;
    }

    public static async Task<ApiException> FromAsync(HttpResponseMessage response, string message, CancellationToken ct = default)
    {
        string? body = null;
        // Reading the body is best effort; if it throws, the exception still carries the status
        // with null Details rather than replacing the original failure.
        try { body = await response.Content.ReadAsStringAsync(ct); } catch { /* best effort */ }
        return new ApiException(response.StatusCode, message, body);
    }
}

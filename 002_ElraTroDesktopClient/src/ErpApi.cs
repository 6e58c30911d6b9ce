using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElraTro.Desktop.Client;

public static class ErpApi
{
    /// <summary>
    /// Reads the body only after EnsureAsync, so a failed reply becomes an ApiException with a
    /// readable message instead of a JSON parse error on an error body.
    /// </summary>
    public static async Task<T> GetAsync<T>(this HttpClient http, string url, CancellationToken ct = default)
    {
        using var r = await http.GetAsync(url, ct);
        await EnsureAsync(r, ct);
        return await ErpJson.ReadErpJsonAsync<T>(r.Content, ct);
    }

    // Raw bytes — exports to download (Excel/CSV/PDF/DOCX).
    public static async Task<byte[]> GetBytesAsync(this HttpClient http, string url, CancellationToken ct = default)
    {
        // The bytes are returned as sent; a failed export throws before anything is read, so an
        // error page is never saved as a file.
        using var r = await http.GetAsync(url, ct);
        await EnsureAsync(r, ct);
        return await r.Content.ReadAsByteArrayAsync(ct);
    }

    // POST / PUT return the body when there is one, and default for a 204 or an
    // empty body (the JSON reader would otherwise reject it).
    public static async Task<T> PostAsync<T>(this HttpClient http, string url, object body, CancellationToken ct = default)
    {
        using var r = await ErpJson.PostAsErpJsonAsync(http, url, body, ct);
        await EnsureAsync(r, ct);
        return await ReadOrDefault<T>(r, ct);
    }

    public static async Task PostAsync(this HttpClient http, string url, object body, CancellationToken ct = default)
    {
        using var r = await ErpJson.PostAsErpJsonAsync(http, url, body, ct);
        await EnsureAsync(r, ct);
    }

    public static async Task<T> PutAsync<T>(this HttpClient http, string url, object body, CancellationToken ct = default)
    {
        using var r = await ErpJson.PutAsErpJsonAsync(http, url, body, ct);
        await EnsureAsync(r, ct);
        return await ReadOrDefault<T>(r, ct);
    }

    public static async Task PutAsync(this HttpClient http, string url, object body, CancellationToken ct = default)
    {
        using var r = await ErpJson.PutAsErpJsonAsync(http, url, body, ct);
        await EnsureAsync(r, ct);
    }

    public static async Task DeleteAsync(this HttpClient http, string url, CancellationToken ct = default)
    {
        using var r = await http.DeleteAsync(url, ct);
        await EnsureAsync(r, ct);
    }

    /// <summary>T only when the reply actually carries a body, else <c>default</c>.</summary>
    private static async Task<T> ReadOrDefault<T>(HttpResponseMessage r, CancellationToken ct)
    {
        // A missing Content-Length header gives null, not 0, so a chunked empty body still reaches
        // the JSON reader; only a 204 or an explicit length of 0 yields default.
        if (r.StatusCode == HttpStatusCode.NoContent || r.Content.Headers.ContentLength == 0)
            return default!;
        return await ErpJson.ReadErpJsonAsync<T>(r.Content, ct);
    }

    private static async Task EnsureAsync(HttpResponseMessage r, CancellationToken ct)
    {
        // The body is read only on failure; a successful reply is left unread for the caller's own
        // parsing.
        if (r.IsSuccessStatusCode) return;

        var content = await r.Content.ReadAsStringAsync(ct);

        // Pull out just the human-readable bit ('detail' / 'message' / 'title') so
        // 'ex.Message' is friendly. If we can't tell, fall back to the reason phrase —
        // NEVER the raw JSON body, which is what produced 'Response status code does
        // not indicate success: The error: The input does not contain …' on saves.
        throw new ApiException(r.StatusCode, ExtractMessage(content) ?? r.ReasonPhrase ?? "Request failed", content);
    }

    public static async Task EnsureSuccessAsync(this HttpResponseMessage r, string? what = null, CancellationToken ct = default)
    {
        if (r.IsSuccessStatusCode) return;
        // Unlike EnsureAsync, this lets ApiException.FromAsync build the message, with the
        // caller's "what" as the lead when the server gives nothing readable.
        throw await ApiException.FromAsync(r, what ?? "The server did not accept this", ct);
    }

    /// <summary>
    /// Turns a raw ERP error body (validation bag, problem JSON, or anything the
    /// server sent back) into text a person can read.
    /// </summary>
    public static string? Describe(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        var t = body.TrimStart();
        // Only a body that starts like JSON (object, array or string) is parsed; other text is
        // returned as is unless it looks like HTML or runs past 300 characters.
        if (!t.StartsWith('{') && !t.StartsWith('[') && !t.StartsWith('"'))
            // Plain text / short HTML reasons are readable as they are.
            return t.StartsWith('<') || body.Length > 300 ? null : body.Trim();
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A bare JSON string such as "Name is required" is itself the message.
            if (root.ValueKind == JsonValueKind.String) return root.GetString();
            if (root.ValueKind != JsonValueKind.Object) return null;

            var lines = new List<string>();
            if (root.TryGetProperty("errors", out var errs))
            {
                switch (errs.ValueKind)
                {
                    // Validation bag keyed by field: every string in each field's array is
                    // collected, e.g. {"errors":{"Name":["Required"],"Rate":["Too low"]}}.
                    case JsonValueKind.Object:
                        foreach (var prop in errs.EnumerateObject())
                        {
                            if (prop.Value.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var item in prop.Value.EnumerateArray())
                                    if (item.ValueKind == JsonValueKind.String) Add(item.GetString());
                            }
                            else if (prop.Value.ValueKind == JsonValueKind.String) Add(prop.Value.GetString());
                        }
                        break;
                    // List form: plain strings, or objects that carry an errorMessage string.
                    case JsonValueKind.Array:
                        foreach (var item in errs.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String) Add(item.GetString());
                            else if (item.ValueKind == JsonValueKind.Object
                                     && item.TryGetProperty("errorMessage", out var em)
                                     && em.ValueKind == JsonValueKind.String) Add(em.GetString());
                        }
                        break;
                }
            }
            if (lines.Count > 0)
                return lines.Count == 1 ? lines[0] : string.Join("\n", lines.Select(l => "• " + l));

            // Used only when the errors bag gave nothing; the first non-blank key in this order
            // wins, so detail beats title.
            foreach (var key in new[] { "detail", "message", "title", "error" })
                if (root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(v.GetString()))
                    return v.GetString();

            void Add(string? text)
            {
                // Messages are trimmed and deduplicated case-sensitively, so the same sentence
                // under two fields is shown once.
                if (!string.IsNullOrWhiteSpace(text) && !lines.Contains(text.Trim())) lines.Add(text.Trim());
            }
        }
        catch (JsonException) { /* not JSON after all */ return body.Length <= 200 ? body.Trim() : null; }
        return null;
    }

    /// <summary>
    /// Names of the input fields the server rejected, taken from its validation
    /// bag — so a screen can highlight the offending box instead of only saying
    /// "Validation failed". Nested names ('positions[0].itemNo') are reduced to
    /// the top-level property ('positions') that the form lays out.
    /// </summary>
    public static IReadOnlyCollection<string> ErrorFields(Exception ex)
    {
        var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only an ApiException with a non-empty body can name fields; anything else gives an empty
        // set.
        if (ex is not ApiException { Details: { Length: > 0 } details }) return fields;
        try
        {
            using var doc = JsonDocument.Parse(details);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return fields;
            if (doc.RootElement.TryGetProperty("errors", out var errs) && errs.ValueKind == JsonValueKind.Object)
                foreach (var prop in errs.EnumerateObject())
                {
                    // Cuts at the first '.' or '[', e.g. "positions[0].itemNo" → "positions"; a
                    // name that starts with either character leaves nothing and is skipped.
                    var name = prop.Name.Split(['.', '['])[0];
                    if (name.Length > 0) fields.Add(name);
                }
        }
        catch (JsonException) { /* not JSON — no fields to point at */ }
        return fields;
    }

    /// <summary>
    /// An HTTP failure as something a person can read: when the server already
    /// said WHY (its validation bag, a problem document), that wording is used —
    /// it is specific and tells them how to act. Only when the server said nothing
    /// readable do the known statuses get a framing (403 → your role does not
    /// allow it) before the reason phrase.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The old order put the status FIRST, so a 400 printed the bare phrase
    /// "Bad Request" and threw away the line the server had written ("From M/O
    /// 'Ops' and To M/O 'Ops' must be different.") — the cut-off half-message
    /// people kept reporting. 5xx keeps its report-to-support suffix either way.
    /// </para>
    /// </remarks>
    public static string Readable(HttpStatusCode status, string message, string? details)
        // Stamp the server's error code (ECP-XXXX) onto the message — see ErrorCodes.
        => ErrorCodes.With(ReadableText(status, message, details), ErrorCodes.CodeOf(details));

    private static string ReadableText(HttpStatusCode status, string message, string? details)
    {
        var text = Describe(details);
        // A server sentence wins unless it is only a generic phrase such as "Bad Request", which
        // adds nothing to the caller's own message.
        if (text is { Length: > 0 } && !IsBareStatusText(text)) return text;

        var lead = string.IsNullOrWhiteSpace(message) ? "This could not be done" : message.Trim().TrimEnd('.');
        // Every 5xx gets a retry suffix here, before the status switch; a 504 is told apart as a
        // timeout.
        if ((int)status >= 500)
            return lead + (status == HttpStatusCode.GatewayTimeout
                ? " - the server took too long to answer. Try again."
                : " - the server ran into a problem. Try again; if it keeps happening, contact support.");
        return status switch
        {
            HttpStatusCode.Unauthorized => "Your session has ended. Sign in again.",
            HttpStatusCode.Forbidden => "Your role does not allow this. Ask the owner or an administrator.",
            HttpStatusCode.NotFound => $"{lead} - it was not found (it may have been deleted on another counter).",
            HttpStatusCode.Conflict => $"{lead} - it was changed by someone else meanwhile. Open it again and retry.",
            HttpStatusCode.RequestTimeout => $"{lead} - the server took too long to answer. Try again.",
            _ => lead + ".",
        };
    }

    /// <summary>
    /// The generic framework / reason phrases — when the ONLY thing we could pull
    /// out of the reply is one of these, it says nothing the caller's own sentence
    /// "couldn't save" does not already say.
    /// </summary>
    private static bool IsBareStatusText(string text)
    {
        // A trailing full stop is ignored, so "Validation failed." matches too.
        var t = text.Trim().TrimEnd('.');
        return t.Equals("Bad Request", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Validation failed", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Forbidden", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Unauthorized", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Not Found", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Internal Server Error", StringComparison.OrdinalIgnoreCase)
            || t.Equals("One or more validation errors occurred", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>"ECP-1005", or null when the body carries none.</summary>
    public static string? ErrorCode(Exception ex)
    {
        if (ex is not ApiException { Details: { Length: > 0 } details }) return null;
        try
        {
            using var doc = JsonDocument.Parse(details);
            // Reads "code", not "errorCode" as ErrorCodes.CodeOf does; a body that is not an
            // object gives null.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("code", out var c)
                   && c.ValueKind == JsonValueKind.String
                ? c.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Best-effort human message from an ERP error body. The shape varies —
    /// FluentValidation's <c>{ errors: { Field: [msg] } }</c>, ProblemDetails
    /// <c>{ title, detail }</c>, or a hand-written <c>{ message }</c>/<c>{ errors: { code } }</c> —
    /// so we scan the common spots and fall back to null (caller decides).
    /// </summary>
    public static string? ExtractMessage(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Unlike Describe, this returns only the first message found, with no joining or
            // deduplication.
            if (doc.RootElement.ValueKind == JsonValueKind.String) return doc.RootElement.GetString();
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var root = doc.RootElement;

            // 1. errors: { Field: [msg] } or { Field: msg } or [msg]
            if (root.TryGetProperty("errors", out var errs))
            {
                if (errs.ValueKind == JsonValueKind.Object)
                    foreach (var prop in errs.EnumerateObject())
                    {
                        if (prop.Value.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in prop.Value.EnumerateArray())
                                if (item.ValueKind == JsonValueKind.String) return item.GetString();
                        }
                        else if (prop.Value.ValueKind == JsonValueKind.String) return prop.Value.GetString();
                    }
                else if (errs.ValueKind == JsonValueKind.Array)
                    foreach (var item in errs.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String) return item.GetString();
                        // Unlike Describe, an errorMessage that is not a string returns null here
                        // rather than being skipped.
                        if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("errorMessage", out var em))
                            return em.GetString();
                    }
            }
            // 2. ProblemDetails
            foreach (var key in new[] { "detail", "message", "title", "error" })
                if (root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(v.GetString()))
                    return v.GetString();
        }
        catch (JsonException) { return body.Length <= 200 ? body : null; }
        return null;
    }

    /// <summary>A calm, sentence-cased, never-empty message for an exception — what the ViewModels show.</summary>
    public static string Friendly(Exception ex)
    {
        var text = FriendlyText(ex);

        // Stamp the server's error code (ECP-XXXX) onto the message, or the
        // client's own code when no reply came at all, so it can be quoted to support.
        var code = ex is ApiException ae
            ? ErrorCodes.CodeOf(ae.Details)
            : ex is HttpRequestException { StatusCode: null } ? ErrorCodes.ServerUnreachable
            : ex is TaskCanceledException ? ErrorCodes.ClientTimeout
            : null;

        return ErrorCodes.With(text, code);
    }

    private static string FriendlyText(Exception ex) => ex switch
    {
        // Auth bounce is handled globally (we route to login) — but never leave a caller empty-handed.
        ApiException { StatusCode: HttpStatusCode.Unauthorized } => "Your session has ended. Sign in again.",
        ApiException { StatusCode: HttpStatusCode.Forbidden } a =>
            ExtractMessage(a.Details) is { Length: > 0 } m && !m.StartsWith("You do not have permission", StringComparison.OrdinalIgnoreCase) && !m.Equals("Forbidden", StringComparison.OrdinalIgnoreCase)
                ? m : "Your role does not allow this. Ask the owner or an administrator.",
        ApiException { StatusCode: HttpStatusCode.NotFound } a when string.IsNullOrEmpty(a.Details) =>
            "Not found. It may have been deleted on another counter.",
        // Its message is already the server's own wording or the reason phrase —
        // NEVER the raw body.
        ApiException a => a.Message,
        HttpRequestException hre when hre.StatusCode is { } sc => Readable(sc, "The server did not accept this", null),
        HttpRequestException => "The ElraTro server is not reachable. Check that this PC (or the server PC on your network) is running.",
        TaskCanceledException => "The server took too long to answer. Try again.",
        _ => ex.Message
    };
}

/// <summary>
/// Every error reply the server sends carries an <c>errorCode</c> (ECP-XXXX) and
/// an <c>errorId</c>. This turns those into something a clerk can read out to
/// support, and recognises the codes the desktop client mints ITSELF for the
/// cases where no reply came at all (server unreachable / HTTP timeout) — made
/// up client-side precisely so those reports are not codeless either, and never
/// confusable with a real server code.
/// </summary>
public static class ErrorCodes
{
    public const string ServerUnreachable = "ECP-9001";
    public const string ClientTimeout = "ECP-9002";
    public const string BadReply = "ECP-9003";

    /// <summary>"ECP-1005", or null when the body carries none.</summary>
    public static string? CodeOf(string? body) => Read(body, "errorCode");

    /// <summary>The GUID support looks the failure up by, or null.</summary>
    public static string? ErrorIdOf(string? body) => Read(body, "errorId");

    /// <summary>Message with the code appended — the shared presentation for a banner.</summary>
    public static string With(string message, string? code)
        => string.IsNullOrWhiteSpace(code) || message.Contains(code, StringComparison.OrdinalIgnoreCase)
            ? message
            : $"{message} ({code})";

    private static string? Read(string? body, string name)
    {
        // Cheap check before parsing: only a JSON object can hold the property, so arrays, plain
        // text and HTML give null without throwing.
        if (string.IsNullOrWhiteSpace(body) || !body.TrimStart().StartsWith('{')) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                ? v.GetString() : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

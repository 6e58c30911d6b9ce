using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>
/// Talks to the branch's own Tally through Tally's XML server (HTTP POST of an ENVELOPE): which
/// companies are open, and loading an import part.
/// </summary>
public sealed class TallyLoader : IDisposable
{
    private const string OpenCompaniesRequest =
        "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE>"
        + "<ID>List of Open Companies</ID></HEADER><BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>"
        + "</STATICVARIABLES><TDL><TDLMESSAGE><COLLECTION NAME=\"List of Open Companies\"><TYPE>Company</TYPE><FETCH>NAME</FETCH>"
        + "</COLLECTION></TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";

    private readonly HttpClient _http;

    public TallyLoader(string url)
    {
        Url = NormalizeUrl(url);
        // An import part may take a while, so the timeout is five minutes instead of HttpClient's
        // default 100 seconds.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    public string Url { get; }

    /// <summary>"localhost:9000" or "localhost" becomes "http://localhost:9000"; an empty value the default.</summary>
    public static string NormalizeUrl(string? url)
    {
        var text = (url ?? string.Empty).Trim().TrimEnd('/');
        if (text.Length == 0) text = "localhost:9000";
        if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;
        // Port 9000 is put in only when no port was written and the scheme's default applies. An
        // explicit port is kept as written, even ":80" on http.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.IsDefaultPort && !text.EndsWith(":" + uri.Port, StringComparison.Ordinal)
            ? $"{uri.Scheme}://{uri.Host}:9000"
            : text;
    }

    /// <summary>The companies open in Tally, or the reason Tally could not be asked.</summary>
    public async Task<(List<string> Companies, string? Error)> GetOpenCompaniesAsync(CancellationToken ct = default)
    {
        try
        {
            var doc = XDocument.Parse(await PostAsync(OpenCompaniesRequest, ct));
            // A name comes from a NAME attribute or a NAME child element. Blank names are dropped,
            // and names differing only in case are kept once.
            var names = doc.Descendants()
                .Where(e => e.Name.LocalName.Equals("COMPANY", StringComparison.OrdinalIgnoreCase))
                .Select(e => (string?)e.Attribute("NAME") ?? e.Elements().FirstOrDefault(c => c.Name.LocalName == "NAME")?.Value)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return (names, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // HttpClient's timeout surfaces as TaskCanceledException, so a Tally that never
            // answers also lands here.
            return ([], $"Tally does not answer at {Url}. Start Tally and turn on its XML server (F1 > Settings > Connectivity, port 9000).");
        }
        catch (System.Xml.XmlException)
        {
            // A reply that is not XML means some other program holds the port.
            return ([], $"Something answers at {Url}, but it is not Tally.");
        }
    }

    /// <summary>Loads one import part; Tally's RESPONSE says what it created, altered and refused.</summary>
    public async Task<ImportOutcome> ImportAsync(string xml, CancellationToken ct = default)
    {
        // HTTP and XML failures are not caught here; they reach the caller.
        var text = await PostAsync(xml, ct);
        var root = XDocument.Parse(text).Root!;
        // Counts are read from RESPONSE when present, otherwise from the root. A missing or
        // non-numeric count reads as 0, and ERRORS and EXCEPTIONS are added together.
        var result = root.DescendantsAndSelf("RESPONSE").FirstOrDefault() ?? root;
        int Count(string name) => int.TryParse(result.Element(name)?.Value, out var n) ? n : 0;
        var problems = root.Descendants("LINEERROR").Select(e => e.Value.Trim()).Where(v => v.Length > 0).ToList();
        return new ImportOutcome(Count("CREATED"), Count("ALTERED"), Count("ERRORS") + Count("EXCEPTIONS"), problems);
    }

    private async Task<string> PostAsync(string xml, CancellationToken ct)
    {
        using var content = new StringContent(xml, Encoding.UTF8, "text/xml");
        using var response = await _http.PostAsync(Url, content, ct);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }

    public void Dispose() => _http.Dispose();

    public sealed record ImportOutcome(int Created, int Altered, int Errors, IReadOnlyList<string> Problems);
}

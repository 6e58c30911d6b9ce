/*
 * Talks to a Tally server over its XML-over-HTTP interface: it probes which companies are open,
 * exports masters and vouchers into temporary files, reads a company's last voucher date and the
 * keys of existing vouchers, and posts import XML back. Every public method first normalises the
 * URL with SanitizeUrl, then posts a hand-built XML envelope through an HttpClient from
 * CreateClient. All sends are serialised by one static semaphore shared by every instance, so only
 * one request runs at a time in the process. Exports come back as delete-on-close temp-file
 * streams the caller owns, and the voucher export tries eight query variants, scoring each
 * response by the dates it holds before choosing one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Infrastructure.Services;

/// <summary>
/// Keeps no per-call state in fields; concurrent callers on one or many instances simply queue on
/// _tallyLock, and each method builds its own request, client and response objects.
/// </summary>
public class TallyClientService : ITallyClientService
{
    /// <summary>
    /// Static with a single slot, so requests to different server URLs still wait for each other.
    /// Every holder releases it in a finally block. SemaphoreSlim is not re-entrant, so code that
    /// already holds it must not call SendExportRequestStreamingAsync or
    /// ProbeTallyCompaniesWithStatusAsync, which would then wait on themselves forever.
    /// </summary>
    private static readonly SemaphoreSlim _tallyLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Source of the named client built in CreateClient; a new HttpClient instance is taken for
    /// each request.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TallyClientService> _logger;

    public TallyClientService(IHttpClientFactory httpClientFactory, ILogger<TallyClientService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Turns the probe's three-part result into a TallyConnectionTestResult: failure only when no
    /// probe got any HTTP response, success otherwise, even when no company name could be read.
    /// </summary>
    public async Task<TallyConnectionTestResult> TestConnectionAsync(string tallyUrl, CancellationToken ct = default)
    {
        var sanitizedUrl = SanitizeUrl(tallyUrl);
        
        try
        {
            // The probe swallows its own per-request errors, so unreachable servers arrive here as
            // reachable == false with the last error text rather than as an exception.
            var (companies, reachable, error) = await ProbeTallyCompaniesWithStatusAsync(sanitizedUrl, ct);

            if (!reachable)
            {
                string hint;
                if (!(sanitizedUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase) || sanitizedUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)))
                {
                    hint = $"Cannot connect to Tally at {sanitizedUrl}: {error ?? "Connection refused or timed out"}. Ensure Tally is open with ODBC/XML Server enabled on port 9009.";
                }
                else
                {
                    hint = $"Cannot connect to Tally at {sanitizedUrl}. Since ElraTro is hosted on a cloud server (elratro.example), \"localhost\" points to the cloud server, not your local machine. To pull data directly, enter the IP address or tunnel URL of your client machine (e.g. http://your-ip:9009), or use the 1-Click XML File Import tab.";
                }
                return new TallyConnectionTestResult(false, null, null, Array.Empty<string>(), hint);
            }

            // first is null for an empty list, and the message then only says the server is
            // reachable. With two names the message reads "(2 company loaded: <first name>)", and
            // only the first name is reported as the current company.
            var first = companies.FirstOrDefault();
            var reachableMessage = companies.Count > 0 
                ? $"Tally Server Active ({companies.Count} company loaded: {first})"
                : "Tally Server Online & Reachable";

            return new TallyConnectionTestResult(
                true,
                first,
                reachableMessage,
                companies,
                null
            );
        }
        catch (Exception ex)
        {
            // Reached mainly when waiting for the lock is cancelled, since the probe catches
            // everything thrown inside its loop; the exception text becomes the hint.
            _logger.LogWarning(ex, "Failed to connect to Tally at {Url}", sanitizedUrl);
            return new TallyConnectionTestResult(false, null, null, Array.Empty<string>(), ex.Message);
        }
    }

    /// <summary>
    /// Reachability and error text are dropped here, so an empty list cannot tell an unreachable
    /// server from one with no company open.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetOpenCompaniesAsync(string tallyUrl, CancellationToken ct = default)
    {
        var sanitizedUrl = SanitizeUrl(tallyUrl);
        var (companies, _, _) = await ProbeTallyCompaniesWithStatusAsync(sanitizedUrl, ct);
        return companies;
    }

    /// <summary>
    /// Tries the five request bodies in order while holding the lock for the whole sequence, so no
    /// other call can interleave. It returns as soon as one candidate yields at least one name;
    /// otherwise it reports whether any response arrived and the last exception message.
    /// </summary>
    private async Task<(IReadOnlyList<string> companies, bool reachable, string error)> ProbeTallyCompaniesWithStatusAsync(string sanitizedUrl, CancellationToken ct)
    {
        // Becomes true once any candidate receives response headers, whatever the status code,
        // which is what TestConnectionAsync treats as reachable.
        bool reachable = false;
        string lastError = null;

        // Multiple reliable parameterless TDL collection/function XML requests to probe open companies
        var requestXmlCandidates = new[]
        {
            // 1. Standard Tally.ERP 9 collection export
            "<ENVELOPE>\n  <HEADER>\n    <VERSION>1</VERSION>\n    <TALLYREQUEST>Export</TALLYREQUEST>\n    <TYPE>Collection</TYPE>\n    <ID>List of Open Companies</ID>\n  </HEADER>\n  <BODY>\n    <DESC>\n      <STATICVARIABLES>\n        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>\n      </STATICVARIABLES>\n      <TDL>\n        <TDLMESSAGE>\n          <COLLECTION NAME=\"List of Open Companies\">\n            <TYPE>Company</TYPE>\n            <FETCH>NAME, BASICCOMPANYNAME, STARTINGFROM, BOOKSFROM, ENDINGAT, LASTVOUCHERDATE</FETCH>\n          </COLLECTION>\n        </TDLMESSAGE>\n      </TDL>\n    </DESC>\n  </BODY>\n</ENVELOPE>",
            
            // 2. Collection export using the standard CompanyColl alias
            "<ENVELOPE>\n  <HEADER>\n    <VERSION>1</VERSION>\n    <TALLYREQUEST>Export</TALLYREQUEST>\n    <TYPE>Collection</TYPE>\n    <ID>CompanyColl</ID>\n  </HEADER>\n  <BODY>\n    <DESC>\n      <STATICVARIABLES>\n        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>\n      </STATICVARIABLES>\n      <TDL>\n        <TDLMESSAGE>\n          <COLLECTION NAME=\"CompanyColl\">\n            <TYPE>Company</TYPE>\n            <FETCH>NAME, BASICCOMPANYNAME, STARTINGFROM, BOOKSFROM</FETCH>\n          </COLLECTION>\n        </TDLMESSAGE>\n      </TDL>\n    </DESC>\n  </BODY>\n</ENVELOPE>",
            
            // 3. Standard $$CurrentCompany function export
            "<ENVELOPE>\n  <HEADER>\n    <VERSION>1</VERSION>\n    <TALLYREQUEST>Export</TALLYREQUEST>\n    <TYPE>Function</TYPE>\n    <ID>$$CurrentCompany</ID>\n  </HEADER>\n  <BODY>\n    <DESC>\n      <STATICVARIABLES>\n        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>\n      </STATICVARIABLES>\n    </DESC>\n  </BODY>\n</ENVELOPE>",
            
            // 4. Standard Export Data package for Ledgers
            "<ENVELOPE>\n  <HEADER>\n    <TALLYREQUEST>Export Data</TALLYREQUEST>\n  </HEADER>\n  <BODY>\n    <EXPORTDATA>\n      <REQUESTDESC>\n        <REPORTNAME>List of Accounts</REPORTNAME>\n        <STATICVARIABLES>\n          <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>\n          <ACCOUNTTYPE>Ledgers</ACCOUNTTYPE>\n        </STATICVARIABLES>\n      </REQUESTDESC>\n    </EXPORTDATA>\n  </BODY>\n</ENVELOPE>",
            
            // 5. Fallback Export Data package for List of Companies report
            "<ENVELOPE>\n  <HEADER>\n    <TALLYREQUEST>Export Data</TALLYREQUEST>\n  </HEADER>\n  <BODY>\n    <EXPORTDATA>\n      <REQUESTDESC>\n        <REPORTNAME>List of Companies</REPORTNAME>\n        <STATICVARIABLES>\n          <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>\n        </STATICVARIABLES>\n      </REQUESTDESC>\n    </EXPORTDATA>\n  </BODY>\n</ENVELOPE>"
        };

        // Taken once for all candidates; a cancelled ct throws here before the try, so the finally
        // never releases a slot that was not acquired.
        await _tallyLock.WaitAsync(ct);
        try
        {
            var companyNames = new List<string>();
            foreach (var requestXml in requestXmlCandidates)
            {
                try
                {
                    // Each candidate gets its own three-second budget, linked to the caller's
                    // token, so one slow request cannot use up the others' time; five unanswered
                    // candidates cost roughly fifteen seconds.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(TimeSpan.FromSeconds(3));

                    using var client = CreateClient();
                    using var request = new HttpRequestMessage(HttpMethod.Post, sanitizedUrl)
                    {
                        Content = new StringContent(requestXml, Encoding.UTF8, "text/xml")
                    };

                    // Headers-only completion lets a 4xx or 5xx reply still count as reachable
                    // without reading its body.
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    reachable = true;
                    if (response.IsSuccessStatusCode)
                    {
                        using var responseStream = await response.Content.ReadAsStreamAsync(cts.Token);
                        using var reader = new StreamReader(responseStream, Encoding.UTF8);
                        var result = await reader.ReadToEndAsync(cts.Token);

                        // Names are merged case-insensitively, so the first spelling seen is kept.
                        var extracted = ExtractCompanyNamesFromXml(result);
                        foreach (var name in extracted)
                        {
                            if (!companyNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                            {
                                companyNames.Add(name);
                            }
                        }

                        // The first candidate that produces any name ends the probe; later
                        // candidates are never sent.
                        if (companyNames.Count > 0)
                        {
                            _logger.LogInformation("Discovered {Count} open Tally companies: {Names}", companyNames.Count, string.Join(", ", companyNames));
                            return (companyNames, true, null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the most recent message survives. A cancellation of ct is caught here
                    // like any other failure, so the loop runs on and the method returns instead
                    // of throwing.
                    lastError = ex.Message;
                    _logger.LogDebug(ex, "Probing Tally companies at {Url} returned error.", sanitizedUrl);
                }
            }

            // The list is always empty at this point, because adding any name returns immediately
            // above.
            return (companyNames, reachable, lastError);
        }
        finally
        {
            _tallyLock.Release();
        }
    }

    /// <summary>
    /// Reads names from parsed XML in two passes: company elements first, then single-value tags.
    /// If parsing throws, the list is still empty and two regular expressions run over the raw text
    /// instead. Every candidate passes IsValidCompanyName, and names are kept in discovery order
    /// with case-insensitive duplicates dropped.
    /// </summary>
    private static List<string> ExtractCompanyNamesFromXml(string xmlContent)
    {
        var companyNames = new List<string>();
        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            return companyNames;
        }

        try
        {
            // Any parse failure, for example on malformed markup, jumps straight to the regex
            // fallback in the catch block.
            var doc = XDocument.Parse(xmlContent);

            // 1. Search for <COMPANY> or <COMPANY.LIST> tags with or without NAME attribute
            foreach (var element in doc.Descendants().Where(e => 
                e.Name.LocalName.Equals("COMPANY", StringComparison.OrdinalIgnoreCase) ||
                e.Name.LocalName.Equals("COMPANY.LIST", StringComparison.OrdinalIgnoreCase)))
            {
                // Case A: Attribute based name: <COMPANY NAME="Name">
                var attrName = element.Attribute("NAME")?.Value;
                
                // Case B: Child element based name: <COMPANY><NAME>Name</NAME></COMPANY>
                var childNameElem = element.Elements().FirstOrDefault(c => 
                    c.Name.LocalName.Equals("NAME", StringComparison.OrdinalIgnoreCase) ||
                    c.Name.LocalName.Equals("BASICCOMPANYNAME", StringComparison.OrdinalIgnoreCase));
                // Only direct children are checked here; a name nested one level deeper is left to
                // the descendant search below.
                var childNameVal = childNameElem?.Value;

                // Case C: Recursive deep search for name/company name child tags
                var descendantNameElem = element.Descendants().FirstOrDefault(c => 
                    c.Name.LocalName.Equals("NAME", StringComparison.OrdinalIgnoreCase) ||
                    c.Name.LocalName.Equals("BASICCOMPANYNAME", StringComparison.OrdinalIgnoreCase));
                // Searches the whole subtree, so for <COMPANY><DATA><NAME>Sunrise
                // Traders</NAME></DATA></COMPANY>, which has no attribute and no direct NAME
                // child, this is the value that gets used.
                var descendantNameVal = descendantNameElem?.Value;

                // Case D: Direct text value inside the element (if element has no child elements)
                var textVal = element.HasElements ? null : element.Value;

                // Precedence is attribute, direct child, descendant, then plain text. textVal is
                // null when the element has children, so a company element with only unrelated
                // children produces null, which IsValidCompanyName rejects.
                var finalName = !string.IsNullOrWhiteSpace(attrName) ? attrName :
                                !string.IsNullOrWhiteSpace(childNameVal) ? childNameVal :
                                !string.IsNullOrWhiteSpace(descendantNameVal) ? descendantNameVal :
                                textVal;

                // Filters out blank, numeric, one-character and keyword values before trimming and
                // de-duplicating.
                if (IsValidCompanyName(finalName))
                {
                    var trimmed = finalName.Trim();
                    if (!companyNames.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                    {
                        companyNames.Add(trimmed);
                    }
                }
            }

            // 2. Search for active company tags: <SVCURRENTCOMPANY>, <CURRENTCOMPANY>, <SVCOMPANY>, <COMPANYNAME>, <FUNCTION>, <BASICCOMPANYNAME>, <RESULT>
            foreach (var element in doc.Descendants().Where(e =>
                e.Name.LocalName.Equals("RESULT", StringComparison.OrdinalIgnoreCase) ||
                e.Name.LocalName.Equals("CURRENTCOMPANY", StringComparison.OrdinalIgnoreCase) ||
                e.Name.LocalName.Equals("SVCURRENTCOMPANY", StringComparison.OrdinalIgnoreCase) ||
                e.Name.LocalName.Equals("SVCOMPANY", StringComparison.OrdinalIgnoreCase) ||
                e.Name.LocalName.Equals("BASICCOMPANYNAME", StringComparison.OrdinalIgnoreCase) ||
                e.Name.LocalName.Equals("COMPANYNAME", StringComparison.OrdinalIgnoreCase) ||
                e.Name.LocalName.Equals("FUNCTION", StringComparison.OrdinalIgnoreCase)))
            {
                // Value joins all descendant text, so an element such as RESULT that wraps several
                // tags is tested as one combined string. BASICCOMPANYNAME is matched again here,
                // so names found in the first pass return and are dropped by the duplicate check.
                var val = element.Value;
                if (IsValidCompanyName(val))
                {
                    var trimmed = val.Trim();
                    if (!companyNames.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                    {
                        companyNames.Add(trimmed);
                    }
                }
            }
        }
        catch
        {
            // Fallback regex extraction if XDocument.Parse throws due to Tally's unclosed tags or custom XML declarations
            var matches = Regex.Matches(xmlContent, @"<(?:COMPANY|COMPANY\.LIST)(?:\s+NAME=""([^""]+)"")?[^>]*>(?:<NAME>([^<]+)</NAME>|<BASICCOMPANYNAME>([^<]+)</BASICCOMPANYNAME>|([^<]+))?", RegexOptions.IgnoreCase);
            // Group 1 is a NAME attribute, group 2 a NAME child, group 3 a BASICCOMPANYNAME child,
            // and group 4 raw text up to the next '<'; the first non-blank group wins. The child
            // forms only match right after the opening tag, so in <COMPANY> followed by a newline
            // and then <NAME>, group 4 captures the newline, which is rejected as blank. Because
            // [^>]* may run past the tag name, tags that only start with COMPANY, such as
            // COMPANYNAME, match too.
            foreach (Match match in matches)
            {
                string val = !string.IsNullOrWhiteSpace(match.Groups[1].Value) ? match.Groups[1].Value :
                             !string.IsNullOrWhiteSpace(match.Groups[2].Value) ? match.Groups[2].Value :
                             !string.IsNullOrWhiteSpace(match.Groups[3].Value) ? match.Groups[3].Value :
                             match.Groups[4].Value;

                if (IsValidCompanyName(val))
                {
                    var trimmed = val.Trim();
                    if (!companyNames.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                    {
                        companyNames.Add(trimmed);
                    }
                }
            }

            // Fallback extraction for current company tags
            var currentMatches = Regex.Matches(xmlContent, @"<(?:SVCURRENTCOMPANY|CURRENTCOMPANY|SVCOMPANY|BASICCOMPANYNAME|RESULT)[^>]*>\s*([^\s<][^<]*)\s*</", RegexOptions.IgnoreCase);
            // Matches five tag names whose content starts with a non-space character before the
            // next '<'; trailing spaces inside the capture are removed by the Trim below.
            foreach (Match match in currentMatches)
            {
                string val = match.Groups[1].Value;
                if (IsValidCompanyName(val))
                {
                    var trimmed = val.Trim();
                    if (!companyNames.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                    {
                        companyNames.Add(trimmed);
                    }
                }
            }
        }

        // Empty when the content is blank, has no recognised tags, or every candidate failed
        // validation.
        return companyNames;
    }

    /// <summary>
    /// Decides whether extracted text can be a company name; it is called on untrimmed text and
    /// trims it for its own checks.
    /// </summary>
    private static bool IsValidCompanyName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var trimmed = name.Trim();
        // Also rejects null and whitespace-only input after trimming, for example " A ".
        if (trimmed.Length < 2) return false; // Company names in Tally are usually longer than 1 character
        // Catches captured markup, such as the text of an element whose first content is another
        // tag.
        if (trimmed.StartsWith("<")) return false;
        
        // Exclude numeric values (prevents ALTERID, REMOTEID, MASTERID, etc. from being classified as company names)
        if (decimal.TryParse(trimmed, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            // NumberStyles.Number with the invariant culture accepts a sign, thousands separators
            // and a decimal point, so "12345", "-7" and "1,234.50" are all rejected.
            return false;
        }

        // Exclude common Tally metadata/reserved keywords that are not company names
        if (trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) || 
            trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Null", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("None", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("XML", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("$$SysName:XML", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("No", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Export", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Export Data", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Function", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Collection", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Report", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("All Masters", StringComparison.OrdinalIgnoreCase))
        {
            // Only whole-string matches are rejected, so a name like "Sunrise Export House" still
            // passes even though it contains "Export".
            return false;
        }

        // Anything else counts as a name, including values taken from RESULT or FUNCTION elements.
        return true;
    }

    /// <summary>
    /// Sends up to two requests, each through SendExportRequestStreamingAsync, which takes the lock
    /// itself and throws on a non-success HTTP status. fromAlterId is not read by this method.
    /// </summary>
    public async Task<Stream> ExportMastersXmlStreamAsync(string tallyUrl, string companyName, long? fromAlterId = null, CancellationToken ct = default)
    {
        var sanitizedUrl = SanitizeUrl(tallyUrl);
        // SecurityElement.Escape turns XML-special characters into entities, so "A & B Traders" is
        // sent as "A &amp; B Traders". A blank name sends no company tag at all.
        var companyTag = string.IsNullOrWhiteSpace(companyName) ? string.Empty : "<SVCURRENTCOMPANY>" + SecurityElement.Escape(companyName.Trim()) + "</SVCURRENTCOMPANY>";

        // 1. Classic List of Accounts report covering all masters
        var accountsXml = $@"<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Export Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <EXPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>List of Accounts</REPORTNAME>
        <STATICVARIABLES>
          <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
          <ACCOUNTTYPE>All Masters</ACCOUNTTYPE>
          {companyTag}
        </STATICVARIABLES>
      </REQUESTDESC>
    </EXPORTDATA>
  </BODY>
</ENVELOPE>";

        var stream = await SendExportRequestStreamingAsync(sanitizedUrl, accountsXml, ct);
        // A body of 600 bytes or fewer is treated as empty and triggers the second report; the
        // stream is a temp file, so Length is known without reading it.
        if (stream.Length > 600)
        {
            return stream;
        }

        // Disposing the delete-on-close stream also removes its temp file before the second
        // request.
        await stream.DisposeAsync();

        // 2. Fallback to the All Masters report if the List of Accounts report returned empty
        var allMastersXml = $@"<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Export Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <EXPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>All Masters</REPORTNAME>
        <STATICVARIABLES>
          <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
          {companyTag}
        </STATICVARIABLES>
      </REQUESTDESC>
    </EXPORTDATA>
  </BODY>
</ENVELOPE>";

        // This result is returned whatever its size, and the caller owns and must dispose it.
        return await SendExportRequestStreamingAsync(sanitizedUrl, allMastersXml, ct);
    }

    /// <summary>
    /// Queries Tally for the company's last voucher entry date.
    /// Searches <LASTVOUCHERDATE> (Tally 9.2+) and falls back to <ENDINGAT>.
    /// Returns null if neither is found or if Tally's response is unreadable.
    /// </summary>
    public async Task<DateTime?> GetCompanyLastVoucherDateAsync(string tallyUrl, string companyName, CancellationToken ct = default)
    {
        // Holds the lock for one request, with only the client's ten-minute timeout; any failure,
        // including cancellation after the lock is taken, ends in a null result.
        var sanitizedUrl = SanitizeUrl(tallyUrl);
        var companyTag = string.IsNullOrWhiteSpace(companyName) ? string.Empty : "<SVCURRENTCOMPANY>" + SecurityElement.Escape(companyName.Trim()) + "</SVCURRENTCOMPANY>";

        // The filter formula compares each company's $Name with the SVCURRENTCOMPANY value sent
        // above, so the collection should hold only the selected company.
        var reqXml = @"<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>CompanyLastVoucherInfo</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        " + companyTag + @"
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""CompanyLastVoucherInfo"">
            <TYPE>Company</TYPE>
            <FETCH>NAME, STARTINGFROM, BOOKSFROM, ENDINGAT, LASTVOUCHERDATE</FETCH>
            <FILTER>CompanyLastVoucherFilter</FILTER>
          </COLLECTION>
          <SYSTEM TYPE=""Formulae"" NAME=""CompanyLastVoucherFilter"">$Name = ##SVCurrentCompany</SYSTEM>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

        // A cancelled ct throws from WaitAsync here, before the try, so cancellation before the
        // lock is taken reaches the caller as an exception.
        await _tallyLock.WaitAsync(ct);
        try
        {
            using var client = CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, sanitizedUrl)
            {
                Content = new StringContent(reqXml, Encoding.UTF8, "text/xml")
            };

            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                // A non-success status gives null without logging, the same result as a date that
                // is missing or cannot be read.
                return null;
            }

            // The whole body is buffered as a string, which is fine for a single-company
            // collection.
            var result = await response.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(result))
            {
                return null;
            }

            // Parse <LASTVOUCHERDATE> (Tally 9.2+) or fallback for <ENDINGAT>
            var match = Regex.Match(result, @"<LASTVOUCHERDATE[^>]*>\s*([^\s<]+)\s*</LASTVOUCHERDATE>", RegexOptions.IgnoreCase);
            // The capture allows no inner whitespace, and only the first LASTVOUCHERDATE in the
            // document is used; ENDINGAT is consulted only when none matched.
            if (!match.Success)
            {
                match = Regex.Match(result, @"<ENDINGAT[^>]*>\s*([^\s<]+)\s*</ENDINGAT>", RegexOptions.IgnoreCase);
            }

            if (match.Success)
            {
                // Formats are tried in order: "20240331" parses with the first, "31-Mar-2024" with
                // the second, and anything else goes to the general invariant parser. The result
                // has DateTimeKind.Unspecified.
                var dateStr = match.Groups[1].Value.Trim();
                // Tally typically outputs yyyyMMdd or d-MMM-yyyy
                if (DateTime.TryParseExact(dateStr, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate) ||
                    DateTime.TryParseExact(dateStr, "d-MMM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate) ||
                    DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                {
                    _logger.LogInformation("Discovered Tally company last entry date: {Date:yyyy-MM-dd}", parsedDate);
                    return parsedDate;
                }
            }
        }
        catch (Exception ex)
        {
            // Swallowed after debug logging; execution then reaches the final return null.
            _logger.LogDebug(ex, "Could not fetch company last voucher date from Tally at {Url}", sanitizedUrl);
        }
        finally
        {
            _tallyLock.Release();
        }

        return null;
    }

    /// <summary>
    /// Sends up to eight query variants in order and returns the first response whose dates look
    /// filtered to the requested window. Failing that, it returns the best partial match, and
    /// otherwise an empty stream. fromAlterId is not read. A non-success HTTP status throws from
    /// SendExportRequestStreamingAsync and ends the whole search.
    /// </summary>
    public async Task<Stream> ExportVouchersXmlStreamAsync(string tallyUrl, string companyName, DateTime? fromDate = null, DateTime? toDate = null, long? fromAlterId = null, CancellationToken ct = default)
    {
        var sanitizedUrl = SanitizeUrl(tallyUrl);
        var companyTag = string.IsNullOrWhiteSpace(companyName) ? string.Empty : "<SVCURRENTCOMPANY>" + SecurityElement.Escape(companyName.Trim()) + "</SVCURRENTCOMPANY>";
        
        // Format dates for Tally queries
        var effectiveFrom = fromDate ?? new DateTime(2000, 4, 1);
        // Missing bounds default to 1 April 2000 and 31 March 2035, so an open range still
        // produces concrete date filters and a finite span for scoring.
        var effectiveTo = toDate ?? new DateTime(2035, 3, 31);
        // Two spellings of each bound: for 1 April 2024, fromVal is "1-Apr-2024" and fromValYmd is
        // "20240401". Each candidate uses the form it needs.
        var fromVal = effectiveFrom.ToString("d-MMM-yyyy", CultureInfo.InvariantCulture);
        var toVal = effectiveTo.ToString("d-MMM-yyyy", CultureInfo.InvariantCulture);
        var fromValYmd = effectiveFrom.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var toValYmd = effectiveTo.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        // Query candidate XML structures in order of preference. A candidate is only
        // accepted when the vouchers it returns fall within the requested
        // [effectiveFrom, effectiveTo] window.
        
        // ---- Candidate 1: native TDL Voucher collection filtered on ##SVFromDate (Preferred)
        var candidateXml1 = $@"<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>AllVouchersDateFiltered</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        {companyTag}
        <SVFROMDATE TYPE=""Date"">{fromValYmd}</SVFROMDATE>
        <SVTODATE TYPE=""Date"">{toValYmd}</SVTODATE>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""AllVouchersDateFiltered"">
            <TYPE>Voucher</TYPE>
            <BELONGSTO>Yes</BELONGSTO>
            <FETCH>GUID, REMOTEID, MASTERID, ALTERID, VOUCHERNUMBER, VOUCHERTYPENAME, DATE, REFERENCEDATE, REFERENCE, NARRATION, PARTYLEDGERNAME, PARTYNAME, PERSISTEDVIEW, *</FETCH>
            <FETCH>ALLLEDGERENTRIES.*, ALLINVENTORYENTRIES.*, INVENTORYENTRIESIN.*, INVENTORYENTRIESOUT.*, LEDGERENTRIES.*, ALLINVENTORYALLOCATIONS.*, BATCHALLOCATIONS.*, ADDRESS.*, BASICBUYERADDRESS.*</FETCH>
            <FILTER>VchRangeFilter</FILTER>
          </COLLECTION>
          <SYSTEM TYPE=""Formulae"" NAME=""VchRangeFilter"">($Date &gt;= ##SVFromDate) AND ($Date &lt;= ##SVToDate)</SYSTEM>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

        // ---- Candidate 2: native TDL Voucher collection filtered on literal date bounds ($$Date:"<...>")
        var candidateXml1b = $@"<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>AllVouchersLiteralDateFiltered</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        {companyTag}
        <SVFROMDATE TYPE=""Date"">{fromValYmd}</SVFROMDATE>
        <SVTODATE TYPE=""Date"">{toValYmd}</SVTODATE>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""AllVouchersLiteralDateFiltered"">
            <TYPE>Voucher</TYPE>
            <BELONGSTO>Yes</BELONGSTO>
            <FETCH>GUID, REMOTEID, MASTERID, ALTERID, VOUCHERNUMBER, VOUCHERTYPENAME, DATE, REFERENCEDATE, REFERENCE, NARRATION, PARTYLEDGERNAME, PARTYNAME, PERSISTEDVIEW, *</FETCH>
            <FETCH>ALLLEDGERENTRIES.*, ALLINVENTORYENTRIES.*, INVENTORYENTRIESIN.*, INVENTORYENTRIESOUT.*, LEDGERENTRIES.*, ALLINVENTORYALLOCATIONS.*, BATCHALLOCATIONS.*, ADDRESS.*, BASICBUYERADDRESS.*</FETCH>
            <FILTER>VchLiteralFilter</FILTER>
          </COLLECTION>
          <SYSTEM TYPE=""Formulae"" NAME=""VchLiteralFilter"">($Date &gt;= $$Date:""{fromValYmd}"") AND ($Date &lt;= $$Date:""{toValYmd}"")</SYSTEM>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

        // ---- Candidate 3: standard BELONGSTO Vouchers collection (no explicit range filter)
        var candidateXml2 = $@"<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>AllVouchersBelongsTo</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        {companyTag}
        <SVFROMDATE TYPE=""Date"">{fromValYmd}</SVFROMDATE>
        <SVTODATE TYPE=""Date"">{toValYmd}</SVTODATE>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""AllVouchersBelongsTo"">
            <TYPE>Vouchers</TYPE>
            <BELONGSTO>Yes</BELONGSTO>
            <FETCH>GUID, REMOTEID, MASTERID, ALTERID, VOUCHERNUMBER, VOUCHERTYPENAME, DATE, REFERENCEDATE, REFERENCE, NARRATION, PARTYLEDGERNAME, PARTYNAME, PERSISTEDVIEW, *</FETCH>
            <FETCH>ALLLEDGERENTRIES.*, ALLINVENTORYENTRIES.*, INVENTORYENTRIESIN.*, INVENTORYENTRIESOUT.*, LEDGERENTRIES.*, ALLINVENTORYALLOCATIONS.*, BATCHALLOCATIONS.*, ADDRESS.*, BASICBUYERADDRESS.*</FETCH>
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

        // ---- Candidate 4: report TDL "PeriodDayBook" supporting nested Set bounds
        var candidateXml3 = $@"<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Export Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <EXPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>PeriodDayBook</REPORTNAME>
        <STATICVARIABLES>
          <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
          {companyTag}
          <SVFROMDATE TYPE=""Date"">{fromValYmd}</SVFROMDATE>
          <SVTODATE TYPE=""Date"">{toValYmd}</SVTODATE>
          <EXPLODEFLAG>Yes</EXPLODEFLAG>
        </STATICVARIABLES>
        <TDL>
          <TDLMESSAGE>
            <REPORT NAME=""PeriodDayBook"">
              <USE>Day Book</USE>
              <SET>SVFromDate : ##SVFromDate</SET>
              <SET>SVToDate : ##SVToDate</SET>
            </REPORT>
          </TDLMESSAGE>
        </TDL>
      </REQUESTDESC>
    </EXPORTDATA>
  </BODY>
</ENVELOPE>";

        // ---- Candidate 5: Standard Voucher Register Report
        var candidateXml4 = $@"<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Export Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <EXPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>Voucher Register</REPORTNAME>
        <STATICVARIABLES>
          <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
          {companyTag}
          <SVFROMDATE TYPE=""Date"">{fromValYmd}</SVFROMDATE>
          <SVTODATE TYPE=""Date"">{toValYmd}</SVTODATE>
          <EXPLODEFLAG>Yes</EXPLODEFLAG>
        </STATICVARIABLES>
      </REQUESTDESC>
    </EXPORTDATA>
  </BODY>
</ENVELOPE>";

        // ---- Candidate 6: Standard Day Book report with d-MMM-yyyy dates
        var candidateXml5 = $@"<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Export Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <EXPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>Day Book</REPORTNAME>
        <STATICVARIABLES>
          <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
          {companyTag}
          <SVFROMDATE>{fromVal}</SVFROMDATE>
          <SVTODATE>{toVal}</SVTODATE>
          <EXPLODEFLAG>Yes</EXPLODEFLAG>
        </STATICVARIABLES>
      </REQUESTDESC>
    </EXPORTDATA>
  </BODY>
</ENVELOPE>";

        // ---- Candidate 7: Day Book report with typed yyyyMMdd dates
        var candidateXml6 = $@"<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Export Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <EXPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>Day Book</REPORTNAME>
        <STATICVARIABLES>
          <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
          {companyTag}
          <SVFROMDATE TYPE=""Date"">{fromValYmd}</SVFROMDATE>
          <SVTODATE TYPE=""Date"">{toValYmd}</SVTODATE>
          <EXPLODEFLAG>Yes</EXPLODEFLAG>
        </STATICVARIABLES>
      </REQUESTDESC>
    </EXPORTDATA>
  </BODY>
</ENVELOPE>";

        // ---- Candidate 8: Day Book report with untyped yyyyMMdd dates
        var candidateXml7 = $@"<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Export Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <EXPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>Day Book</REPORTNAME>
        <STATICVARIABLES>
          <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
          {companyTag}
          <SVFROMDATE>{fromValYmd}</SVFROMDATE>
          <SVTODATE>{toValYmd}</SVTODATE>
          <EXPLODEFLAG>Yes</EXPLODEFLAG>
        </STATICVARIABLES>
      </REQUESTDESC>
    </EXPORTDATA>
  </BODY>
</ENVELOPE>";

        // Order is preference: the first candidate that passes the range test wins, so putting a
        // broader query earlier would change which export is chosen.
        var candidates = new[]
        {
            ("TdlCollection(VchRangeFilter:##SVFromDate)", candidateXml1),
            ("TdlCollection(LiteralRange:$$Date)", candidateXml1b),
            ("TdlCollection(BelongsTo)", candidateXml2),
            ("PeriodDayBook(ReportTDL)", candidateXml3),
            ("VoucherRegister(ExportData)", candidateXml4),
            ("DayBook(d-MMM-yyyy)", candidateXml5),
            ("DayBook(TYPE=Date)", candidateXml6),
            ("DayBook(yyyyMMdd)", candidateXml7)
        };

        // Holds at most one undisposed fallback stream at a time; every stream that is replaced or
        // rejected is disposed, which deletes its temp file.
        Stream? bestFallback = null;
        string? bestFallbackLabel = null;
        int bestFallbackVoucherCount = 0;
        int bestFallbackDateCount = 0;

        foreach (var (label, requestXml) in candidates)
        {
            // Each send takes the lock separately, so other calls can run between candidates.
            var candidateStream = await SendExportRequestStreamingAsync(sanitizedUrl, requestXml, ct);
            // Responses of 2000 bytes or fewer are treated as carrying no vouchers and are skipped
            // without inspection.
            if (candidateStream.Length <= 2000)
            {
                await candidateStream.DisposeAsync();
                continue;
            }

            // Inspect the streamed response and verify whether the returned data lies within the requested range.
            var (voucherCount, inRangeCount, distinctDateCount) = await LogVoucherDateSpanDiagnosticsAsync(
                candidateStream,
                label,
                effectiveFrom,
                effectiveTo,
                ct);

            // A one-day window passes with a single distinct date: for 1–2 April 2024, a span of
            // one day, five vouchers all on 20240401 qualify. For April to June, a 90-day span,
            // the same response fails and can only become a fallback. distinctDateCount counts
            // every returned date, in range or not.
            bool isQuerySpecific = inRangeCount > 0 && ((effectiveTo - effectiveFrom).TotalDays <= 3 || distinctDateCount > 1);

            if (isQuerySpecific)
            {
                // The winning candidate replaces any stored fallback, which must be disposed so
                // its temp file is deleted.
                if (bestFallback != null)
                {
                    await bestFallback.DisposeAsync();
                }
                _logger.LogInformation(
                    "Selected optimal Tally voucher export strategy: {Label} with {VoucherCount} vouchers ({InRangeCount} in range) spanning {DateCount} distinct date(s).",
                    label, voucherCount, inRangeCount, distinctDateCount);
                // Ownership passes to the caller; the stream position was restored by the
                // diagnostics call.
                return candidateStream;
            }

            // Otherwise store it as fallback if it has vouchers in range but doesn't have a wide range
            if (inRangeCount > 0)
            {
                // More distinct dates wins, and a tie goes to more in-range vouchers; on a full
                // tie the earlier candidate stays. For example, one date with 30 vouchers is
                // replaced by one date with 45.
                if (bestFallback == null || 
                    distinctDateCount > bestFallbackDateCount || 
                    (distinctDateCount == bestFallbackDateCount && inRangeCount > bestFallbackVoucherCount))
                {
                    if (bestFallback != null)
                    {
                        await bestFallback.DisposeAsync();
                    }
                    // From here the stream belongs to the fallback slot until it is returned or
                    // replaced.
                    bestFallback = candidateStream;
                    bestFallbackLabel = label;
                    bestFallbackVoucherCount = inRangeCount;
                    bestFallbackDateCount = distinctDateCount;
                }
                else
                {
                    // Not better than the stored fallback, so it is dropped at once.
                    await candidateStream.DisposeAsync();
                }
            }
            else
            {
                // No voucher fell inside the window, including the case where no DATE tags were
                // found at all.
                await candidateStream.DisposeAsync();
            }
        }

        if (bestFallback != null)
        {
            _logger.LogWarning(
                "Tally voucher export: returning the best available result ({Label}) with {VoucherCount} vouchers ({DateCount} dates) for requested range {RequestedFrom:yyyy-MM-dd}..{RequestedTo:yyyy-MM-dd}.",
                bestFallbackLabel, bestFallbackVoucherCount, bestFallbackDateCount, effectiveFrom, effectiveTo);
            // The caller gets a stream that may include out-of-range vouchers or cover only part
            // of the window; the warning records which variant was used.
            return bestFallback;
        }

        // None of Tally's query variants returned data within the requested
        // range; surface an empty stream.
        _logger.LogInformation(
            "Tally voucher export: no in-range vouchers returned for batch {RequestedFrom:yyyy-MM-dd}..{RequestedTo:yyyy-MM-dd} across {Count} query variants - returning empty stream.",
            effectiveFrom, effectiveTo, candidates.Length);
        // An in-memory empty stream with Length 0, so nothing needs deleting when the caller
        // disposes it.
        return new MemoryStream();
    }

    /// <summary>
    /// Inspects a Tally voucher export response (requires a seekable Stream) and logs
    /// a diagnostic summary of the distinct <c>&lt;DATE&gt;</c> values returned by Tally
    /// and how many fall inside the requested <paramref name="requestedFrom"/>..<paramref name="requestedTo"/> window.
    /// The stream bytes are left unchanged and its position is restored.
    /// Returns the total voucher count, the in-range voucher count and the number of distinct dates.
    /// </summary>
    private async Task<(int TotalVouchers, int InRangeVouchers, int DistinctDates)> LogVoucherDateSpanDiagnosticsAsync(
        Stream stream, string queryLabel, DateTime requestedFrom, DateTime requestedTo, CancellationToken ct)
    {
        // Declared outside the try so the catch block can return its fallback tuple; any failure
        // is reported as (0, 0, 0), which the caller treats as no in-range vouchers.
        string responseXml;
        MatchCollection dateMatches;
        List<string> sortedDates;
        int inRange;
        double requestedSpanDays;
        try
        {
            // A non-seekable stream could not be rewound for the caller, so it is not read at all.
            if (!stream.CanSeek)
            {
                return (0, 0, 0);
            }

            // For a freshly opened temp file the original position is 0, so the caller reads from
            // the start.
            var originalPosition = stream.Position;
            stream.Position = 0;
            using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 81920, leaveOpen: true))
            {
                // leaveOpen keeps the stream usable after the reader is disposed; the whole
                // response is loaded into memory as one string.
                responseXml = await reader.ReadToEndAsync(ct);
            }
            stream.Position = originalPosition;

            // Every <DATE> voucher value actually present in Tally's response (format yyyyMMdd).
            dateMatches = Regex.Matches(responseXml, @"<DATE>\s*(\d{8})\s*</DATE>");
            // Each match is treated as one voucher, so DATE tags nested inside a voucher would
            // raise the counts as well.
            if (dateMatches.Count == 0)
            {
                _logger.LogInformation(
                    "Tally voucher export [{Query}]: no <DATE> tags found ({Bytes} bytes) - could not verify date span",
                    queryLabel, responseXml.Length);
                return (0, 0, 0);
            }

            // The bounds use the same eight-digit form as the matched values, so plain string
            // comparison gives date order.
            var minReqYmd = requestedFrom.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var maxReqYmd = requestedTo.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // Sorting eight-digit yyyyMMdd strings orders them by date, so First and Last are the
            // earliest and latest dates returned.
            sortedDates = dateMatches.Select(m => m.Groups[1].Value).Distinct().OrderBy(d => d).ToList();
            inRange = dateMatches.Count(m =>
            {
                var d = m.Groups[1].Value;
                // Both ends are inclusive: with bounds 20240401..20240430, "20240430" counts and
                // "20240501" does not.
                return string.CompareOrdinal(d, minReqYmd) >= 0 && string.CompareOrdinal(d, maxReqYmd) <= 0;
            });
            // Used only to choose the log message below; the caller computes its own span for
            // scoring.
            requestedSpanDays = (requestedTo - requestedFrom).TotalDays;

            // The second test is always true after the early return above; zero in-range vouchers
            // is what makes the caller reject this candidate.
            if (inRange == 0 && dateMatches.Count > 0)
            {
                _logger.LogWarning(
                    "Tally voucher export [{Query}] returned {VoucherCount} vouchers, but ZERO fall within the requested date range ({RequestedFrom:yyyy-MM-dd}..{RequestedTo:yyyy-MM-dd}). Returned dates were {EarliestDate}..{LatestDate}. Rejecting candidate to prevent anchoring bug.",
                    queryLabel,
                    dateMatches.Count,
                    requestedFrom, requestedTo,
                    sortedDates.First(), sortedDates.Last());
            }
            else if (sortedDates.Count <= 1 && requestedSpanDays > 2)
            {
                // Only the wording of the log changes here. The caller's own test uses three days
                // rather than two, so a three-day request with one date logs "only" yet is still
                // accepted.
                _logger.LogInformation(
                    "Tally voucher export [{Query}] returned {VoucherCount} vouchers ({InRangeCount} in range) spanning only {DistinctDateCount} distinct date(s) ({Date}) for range {RequestedFrom:yyyy-MM-dd}..{RequestedTo:yyyy-MM-dd}",
                    queryLabel, dateMatches.Count, inRange, sortedDates.Count, sortedDates.First(), requestedFrom, requestedTo);
            }
            else
            {
                _logger.LogInformation(
                    "Tally voucher export [{Query}] returned {VoucherCount} vouchers ({InRangeCount} in range) spanning {DistinctDateCount} distinct dates ({EarliestDate}..{LatestDate})",
                    queryLabel, dateMatches.Count, inRange, sortedDates.Count, sortedDates.First(), sortedDates.Last());
            }

            // TotalVouchers is every matched DATE tag and DistinctDates includes out-of-range
            // dates; only InRangeVouchers is limited to the window.
            return (dateMatches.Count, inRange, sortedDates.Count);
        }
        catch (Exception ex)
        {
            // Debug level only, since a failure here just disqualifies the candidate.
            _logger.LogDebug(ex, "Non-fatal: failed to compute voucher date-span diagnostics for {Query}", queryLabel);
            return (0, 0, 0);
        }
    }

    /// <summary>
    /// Posts caller-supplied import XML unchanged while holding the lock, then reads the counters
    /// from the reply. A non-2xx status does not throw; it only makes the result unsuccessful.
    /// </summary>
    public async Task<TallyPushResult> PushImportDataToTallyAsync(string tallyUrl, string importXml, CancellationToken ct = default)
    {
        var sanitizedUrl = SanitizeUrl(tallyUrl);
        
        await _tallyLock.WaitAsync(ct);
        try
        {
            using var client = CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, sanitizedUrl)
            {
                Content = new StringContent(importXml, Encoding.UTF8, "text/xml")
            };

            // The whole body is buffered before SendAsync returns, because the counters are needed
            // from the full text.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
            var responseText = await response.Content.ReadAsStringAsync(ct);

            // Every counter starts at zero and stays zero when its element is missing or not an
            // integer.
            int created = 0, altered = 0, deleted = 0, errors = 0, exceptions = 0;
            var lineErrors = new List<string>();

            try
            {
                // Parse standard Tally response XML
                var responseDoc = XDocument.Parse(responseText);
                // Falls back to the root element when no RESPONSE element exists. Element names
                // are matched case-sensitively here, unlike the company-name extraction above.
                var resultNode = responseDoc.Descendants("RESPONSE").FirstOrDefault() ?? responseDoc.Root;

                if (resultNode != null)
                {
                    // TryParse sets the out value to 0 on failure, so a counter like "n/a" reads
                    // as zero.
                    int.TryParse(resultNode.Element("CREATED")?.Value, out created);
                    int.TryParse(resultNode.Element("ALTERED")?.Value, out altered);
                    int.TryParse(resultNode.Element("DELETED")?.Value, out deleted);
                    int.TryParse(resultNode.Element("ERRORS")?.Value, out errors);
                    int.TryParse(resultNode.Element("EXCEPTIONS")?.Value, out exceptions);

                    // Every LINEERROR anywhere under the result node is collected, trimmed, with
                    // blank ones skipped.
                    foreach (var lineErr in resultNode.Descendants("LINEERROR"))
                    {
                        if (!string.IsNullOrWhiteSpace(lineErr.Value))
                        {
                            lineErrors.Add(lineErr.Value.Trim());
                        }
                    }
                }
            }
            catch (Exception xmlEx)
            {
                // The raw response is logged at warning level when it cannot be parsed.
                _logger.LogWarning(xmlEx, "Could not parse standard Tally response XML: {Raw}", responseText);
                // A parse failure with a 2xx status adds nothing, so the push counts as successful
                // with every counter at zero.
                if (!response.IsSuccessStatusCode)
                {
                    errors++;
                    lineErrors.Add($"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}");
                }
            }

            // Success needs a 2xx status and zero errors and exceptions; created, altered and
            // deleted do not affect it.
            bool isSuccess = response.IsSuccessStatusCode && errors == 0 && exceptions == 0;
            // The raw response text is returned as well, whether or not it could be parsed.
            return new TallyPushResult(isSuccess, created, altered, deleted, errors, exceptions, lineErrors, responseText);
        }
        finally
        {
            _tallyLock.Release();
        }
    }

    /// <summary>
    /// Copies one export response into a uniquely named temp file under the lock, then reopens it
    /// for reading after releasing the lock. The caller owns the returned stream, and disposing it
    /// deletes the file.
    /// </summary>
    private async Task<Stream> SendExportRequestStreamingAsync(string tallyUrl, string requestXml, CancellationToken ct)
    {
        // A GUID in "N" format keeps concurrent and sequential exports from sharing a file name.
        var tempFilePath = Path.Combine(Path.GetTempPath(), $"tally-sync-stream-{Guid.NewGuid():N}.xml");
        var client = CreateClient();
        
        // Serialize all requests to Tally using a global async lock and make sure
        // each response is consumed up to its closing envelope before the next one.
        await _tallyLock.WaitAsync(ct);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, tallyUrl)
            {
                Content = new StringContent(requestXml, Encoding.UTF8, "text/xml")
            };
            // Force Close header to prevent reusing sockets that Tally is closing.
            request.Headers.ConnectionClose = true;

            // Headers-only completion lets the body stream straight into the file instead of being
            // buffered in memory.
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                // A non-success status throws HttpRequestException to the caller; the finally
                // block still releases the lock.
                response.EnsureSuccessStatusCode();
                
                using (var httpStream = await response.Content.ReadAsStreamAsync(ct))
                {
                    // FileShare.None keeps other readers out while the file is being written.
                    using (var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    {
                        var buffer = new byte[81920];
                        var trailingCheck = new StringBuilder();
                        int bytesRead;
                        // Reads in 80 KB chunks, and every chunk is written before the
                        // end-of-envelope check, so the chunk holding the closing tag is kept
                        // whole.
                        while ((bytesRead = await httpStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                        {
                            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                            // The same bytes are decoded both as UTF-8 and as UTF-16
                            // little-endian, because the closing tag only appears as readable text
                            // in the decoding that matches the response's encoding.
                            var asciiChunk = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                            var utf16Chunk = Encoding.Unicode.GetString(buffer, 0, bytesRead);
                            trailingCheck.Append(asciiChunk).Append(utf16Chunk);
                            
                            // Only the last 400 characters are kept, which limits the cost of the
                            // Contains search on each chunk.
                            if (trailingCheck.Length > 400)
                            {
                                trailingCheck.Remove(0, trailingCheck.Length - 400);
                            }
                            
                            // Reading stops once the closing envelope tag is seen; any bytes after
                            // it are not read or saved.
                            if (trailingCheck.ToString().Contains("</ENVELOPE>", StringComparison.OrdinalIgnoreCase))
                            {
                                break;
                            }
                        }
                        // Flushing before the using block closes the file ensures every byte is on
                        // disk before it is reopened below.
                        await fileStream.FlushAsync(ct);
                    }
                }
            }
        }
        finally
        {
            // Released before the file is reopened, so reading the export never blocks other
            // requests.
            _tallyLock.Release();
        }

        // Reopened at position 0 with FileShare.Read; DeleteOnClose removes the file when this
        // stream is disposed, so callers that discard a result must dispose it.
        return new FileStream(tempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// Each call returns a new HttpClient from the factory and sets its options on that instance,
    /// so the settings do not leak between requests.
    /// </summary>
    private HttpClient CreateClient()
    {
        // Use the shared, pooled TallyClient named client
        var client = _httpClientFactory.CreateClient("TallyClient");
        // This overall limit also applies to the probe, where its three-second linked token fires
        // first.
        client.Timeout = TimeSpan.FromMinutes(10); // Allow heavy exports up to 10 minutes
        // Disable Expect: 100-continue and force ConnectionClose to prevent socket reuse errors with Tally builds
        client.DefaultRequestHeaders.ExpectContinue = false;
        // Adds a Connection: close default header, so each request opens a new connection.
        client.DefaultRequestHeaders.ConnectionClose = true;
        return client;
    }

    /// <summary>
    /// Queries Tally for existing vouchers in the specified date range and returns a hash set
    /// of keys: "VoucherType|VoucherNumber|Date".
    /// </summary>
    public async Task<HashSet<string>> GetExistingVoucherKeysAsync(string tallyUrl, string companyName, DateTime? fromDate = null, DateTime? toDate = null, CancellationToken ct = default)
    {
        // Builds one collection request and streams the reply through an XmlReader, keeping memory
        // flat for large voucher lists. Any failure is logged, and whatever keys were read before
        // it are still returned.
        var sanitizedUrl = SanitizeUrl(tallyUrl);

        // Include date range inside STATICVARIABLES to speed up query and avoid full-table export
        var companyTag = string.IsNullOrWhiteSpace(companyName) ? string.Empty : $"<SVCURRENTCOMPANY>{SecurityElement.Escape(companyName)}</SVCURRENTCOMPANY>";
        // Untyped yyyyMMdd bounds; a missing bound leaves its tag out, so no date limit is sent on
        // that side.
        var svFromDate = fromDate.HasValue ? $"<SVFROMDATE>{fromDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}</SVFROMDATE>" : string.Empty;
        var svToDate = toDate.HasValue ? $"<SVTODATE>{toDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}</SVTODATE>" : string.Empty;

        var requestXml = $@"<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>Existing Vouchers Summary</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        {companyTag}
        {svFromDate}
        {svToDate}
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""Existing Vouchers Summary"">
            <TYPE>Voucher</TYPE>
            <FETCH>VOUCHERNUMBER, VOUCHERTYPENAME, DATE</FETCH>
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

        // Case-insensitive, so "Sales|INV-101|20240415" and "sales|inv-101|20240415" count as one
        // key.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await _tallyLock.WaitAsync(ct);
        try
        {
            using var client = CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, sanitizedUrl)
            {
                Content = new StringContent(requestXml, Encoding.UTF8, "text/xml")
            };

            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Tally returned HTTP {Code} when querying existing vouchers collection.", response.StatusCode);
                // The empty set is returned only after the finally block has released the lock.
                return keys;
            }

            using var responseStream = await response.Content.ReadAsStreamAsync(ct);
            // DTDs are ignored rather than rejected, and CheckCharacters = false lets characters
            // outside XML's allowed range through instead of throwing.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                IgnoreWhitespace = true,
                IgnoreComments = true,
                CheckCharacters = false
            };
            
            using var xmlReader = XmlReader.Create(responseStream, settings);
            // The first test keeps a VOUCHER element that the previous ReadFrom already landed on,
            // which ReadToFollowing would otherwise read past. Only VOUCHER elements that carry
            // attributes are read.
            while ((xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "VOUCHER" && xmlReader.HasAttributes) || xmlReader.ReadToFollowing("VOUCHER"))
            {
                if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.HasAttributes)
                {
                    // ReadFrom consumes the whole element and leaves the reader on the node after
                    // it, which is why the loop condition checks the current node first.
                    if (XNode.ReadFrom(xmlReader) is XElement voucherElement)
                    {
                        // Extract VOUCHERNUMBER
                        var vn = voucherElement.Element("VOUCHERNUMBER")?.Value?.Trim();
                        
                        // Extract VOUCHERTYPENAME (or fallback to VCHTYPE attribute)
                        var vt = voucherElement.Element("VOUCHERTYPENAME")?.Value?.Trim()
                                 ?? voucherElement.Attribute("VCHTYPE")?.Value?.Trim();
                                 
                        // Extract DATE (or from attribute DATE="...")
                        var dt = voucherElement.Element("DATE")?.Value?.Trim()
                                 ?? voucherElement.Attribute("DATE")?.Value?.Trim();

                        if (!string.IsNullOrWhiteSpace(vn) && !string.IsNullOrWhiteSpace(vt) && !string.IsNullOrWhiteSpace(dt))
                        {
                            // Child elements take precedence over the VCHTYPE and DATE attributes;
                            // with type Sales, number INV-101 and date 20240415 the key is
                            // "Sales|INV-101|20240415". A voucher missing any of the three parts
                            // is skipped.
                            keys.Add($"{vt}|{vn}|{dt}");
                        }
                    }
                }
            }
            _logger.LogInformation("Retrieved {Count} distinct existing voucher keys from Tally.", keys.Count);
        }
        catch (Exception ex)
        {
            // A failure partway through returns the keys collected so far, which the caller cannot
            // tell apart from a complete result.
            _logger.LogWarning(ex, "Failed to query existing vouchers collection from Tally at {Url}", sanitizedUrl);
        }
        finally
        {
            _tallyLock.Release();
        }

        return keys;
    }


    private static string SanitizeUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            // Null, empty or whitespace input falls back to the loopback address on port 9009.
            return "http://127.0.0.1:9009";
        }
        
        var trimmed = url.Trim();
        if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = "http://" + trimmed;
        }
        
        // Standardize localhost to 127.0.0.1 to avoid DNS resolution latency.
        if (trimmed.Contains("://localhost", StringComparison.OrdinalIgnoreCase))
        {
            // Only the "://localhost" sequence is replaced, in any letter case, so a port or path
            // after it is kept.
            trimmed = Regex.Replace(trimmed, @"://localhost", @"://127.0.0.1", RegexOptions.IgnoreCase);
        }
        
        return trimmed;
    }
}

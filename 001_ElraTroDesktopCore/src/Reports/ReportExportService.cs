/*
 * Builds export text from headers and rows, using a caller-supplied projection that turns each row
 * into cells. The output is CSV, a printable HTML page or an Excel XML spreadsheet. All three
 * formats share Text for invariant formatting and IsNumber for choosing numeric cells, and each
 * escapes with its own format's rule. SaveToFileAsync writes whatever text was produced.
 */
using System.Globalization;
using System.Net;
using System.Security;
using System.Text;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>The report exporter: plain text builders, no UI.</summary>
public sealed class ReportExportService : IReportExportService
{
    /// <summary>
    /// Header strings are quoted but not passed through Text; each row's cells are formatted, then
    /// quoted.
    /// </summary>
    public string GenerateCsv<T>(IReadOnlyList<string> headers, IEnumerable<T> rows, Func<T, object?[]> cells)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", headers.Select(Csv)));
        foreach (var row in rows)
            sb.AppendLine(string.Join(",", cells(row).Select(c => Csv(Text(c)))));
        return sb.ToString();
    }

    public string GenerateHtml<T>(string title, string companyName, string period, IReadOnlyList<string> headers,
        IEnumerable<T> rows, Func<T, object?[]> cells, IEnumerable<(string Label, string Value)>? summary = null)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(H(title)).Append("</title>");
        sb.Append("<style>body{font-family:Segoe UI,Arial,sans-serif;font-size:12px;margin:24px}")
          .Append("table{border-collapse:collapse;width:100%}th,td{border:1px solid #ccc;padding:4px 6px}")
          .Append("th{background:#f0f0f0;text-align:left}td.n{text-align:right}.s{margin:8px 0}.s span{margin-right:24px}</style></head><body>");
        // Blank company or period lines are left out rather than written as empty elements.
        if (!string.IsNullOrWhiteSpace(companyName)) sb.Append("<h2>").Append(H(companyName)).Append("</h2>");
        sb.Append("<h3>").Append(H(title)).Append("</h3>");
        if (!string.IsNullOrWhiteSpace(period)) sb.Append("<div>").Append(H(period)).Append("</div>");
        if (summary is not null)
        {
            sb.Append("<div class=\"s\">");
            foreach (var (label, value) in summary)
                sb.Append("<span><b>").Append(H(label)).Append(":</b> ").Append(H(value)).Append("</span>");
            sb.Append("</div>");
        }
        sb.Append("<table><thead><tr>");
        foreach (var h in headers) sb.Append("<th>").Append(H(h)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        foreach (var row in rows)
        {
            sb.Append("<tr>");
            foreach (var c in cells(row))
                sb.Append(IsNumber(c) ? "<td class=\"n\">" : "<td>").Append(H(Text(c))).Append("</td>");
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// The company, title and period rows come before the header row, so the headers are not the
    /// sheet's first row.
    /// </summary>
    public string GenerateXmlSpreadsheet<T>(string title, string sheetName, IReadOnlyList<string> headers,
        IEnumerable<T> rows, Func<T, object?[]> cells, string? period = null, string? companyName = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
        sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
        sb.Append("<Worksheet ss:Name=\"").Append(X(sheetName)).AppendLine("\"><Table>");
        if (!string.IsNullOrWhiteSpace(companyName)) Row(sb, [companyName]);
        Row(sb, [title]);
        if (!string.IsNullOrWhiteSpace(period)) Row(sb, [period]);
        Row(sb, headers.Cast<object?>().ToArray());
        foreach (var row in rows) Row(sb, cells(row));
        sb.AppendLine("</Table></Worksheet></Workbook>");
        return sb.ToString();
    }

    /// <summary>
    /// Creates any missing folders. The UTF-8 byte-order mark lets spreadsheet programs open the
    /// CSV as UTF-8.
    /// </summary>
    public async Task SaveToFileAsync(string path, string content)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name has an empty directory, so no folder is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(path, content, new UTF8Encoding(true));
    }

    private static void Row(StringBuilder sb, object?[] values)
    {
        sb.Append("<Row>");
        foreach (var v in values)
        {
            // Numbers are typed Number and everything else String; the text is escaped for XML
            // either way.
            var type = IsNumber(v) ? "Number" : "String";
            sb.Append("<Cell><Data ss:Type=\"").Append(type).Append("\">").Append(X(Text(v))).Append("</Data></Cell>");
        }
        sb.AppendLine("</Row>");
    }

    /// <summary>
    /// Byte and unsigned types are not in this list, so they are exported as text.
    /// </summary>
    private static bool IsNumber(object? v) => v is decimal or double or float or int or long or short;

    private static string Text(object? v) => v switch
    {
        null => string.Empty,
        DateTime d => d.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture),
        DateOnly d => d.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? string.Empty
    };

    /// <summary>
    /// Quotes only when needed, doubling inner quotes: a"b,c becomes "a""b,c".
    /// </summary>
    private static string Csv(string s) =>
        s.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    /// <summary>
    /// Null becomes an empty string before HTML encoding.
    /// </summary>
    private static string H(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// Escapes the XML special characters; null gives an empty string.
    /// </summary>
    private static string X(string? s) => SecurityElement.Escape(s ?? string.Empty) ?? string.Empty;
}

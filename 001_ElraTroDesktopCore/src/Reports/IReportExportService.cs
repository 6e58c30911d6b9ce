namespace ElraTro.Desktop.Core.Reports;

/// <summary>Turns a report's rows into a file's text - CSV, an Excel XML spreadsheet or a printable
/// HTML page - and writes it.</summary>
public interface IReportExportService
{
    string GenerateCsv<T>(IReadOnlyList<string> headers, IEnumerable<T> rows, Func<T, object?[]> cells);

    string GenerateHtml<T>(string title, string companyName, string period, IReadOnlyList<string> headers,
        IEnumerable<T> rows, Func<T, object?[]> cells, IEnumerable<(string Label, string Value)>? summary = null);

    string GenerateXmlSpreadsheet<T>(string title, string sheetName, IReadOnlyList<string> headers,
        IEnumerable<T> rows, Func<T, object?[]> cells, string? period = null, string? companyName = null);

    Task SaveToFileAsync(string path, string content);
}

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
///     One-click report FILES: a single click writes the export straight to the user's Documents\ElraTro Exports
///     folder as CSV / Excel / printable, then opens it. (The print step is an HTML document opened in the default app,
///     from which the user prints.)
/// </summary>
public static class ReportFiles
{
    /// <summary>
    /// One shared export service instance serves every call; the class holds no other state.
    /// </summary>
    private static readonly Core.Reports.IReportExportService Export = new Core.Reports.ReportExportService();

    public static string Folder()
    {
        // The folder is recreated on each call, so deleting it between exports does no harm.
        string folder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "ElraTro Exports");
        System.IO.Directory.CreateDirectory(folder);
        return folder;
    }

    public static void Open(string file)
    {
        try
        {
            // UseShellExecute hands the file to its default app by extension; a failure to open is
            // swallowed, and the file stays saved.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    ///     <paramref name="kpis" />: an optional headline summary line(s) rendered above the table.
    /// </summary>
    public static async System.Threading.Tasks.Task<string?> SaveAsync(
        Kind kind,
        string title,
        string period,
        string[] headers,
        System.Collections.Generic.IReadOnlyList<object?[]> rows,
        System.Collections.Generic.IReadOnlyList<(string Label, string Value)>? kpis = null,
        string? companyName = null)
    {
        // An empty report writes no file and returns null.
        if (rows.Count == 0)
            return null;

        // Every character that is not a letter or digit becomes '_', so "Sales Q1/2024" gives
        // "Sales_Q1_2024".
        string safe = string.Concat(System.Linq.Enumerable.Select(title, c => System.Char.IsLetterOrDigit(c) ? c : '_'));
        // Second-resolution stamp: two saves of one title in the same second share a file name.
        string stamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string content;
        string file;
        switch (kind)
        {
            case Kind.Excel:
                file = System.IO.Path.Combine(Folder(), $"{safe}_{stamp}.xls");
                // The sheet name is cut to at most 31 characters; a 40-character title keeps its
                // first 31.
                content = Export.GenerateXmlSpreadsheet(title, title.Length > 31 ? title[..31] : title, headers, rows, r => r, period, companyName);
                break;
            case Kind.Print:
                file = System.IO.Path.Combine(Folder(), $"{safe}_{stamp}.html");
                content = Export.GenerateHtml(title, companyName ?? string.Empty, period, headers, rows, r => r, kpis);
                break;
            // Any kind other than Excel or Print, Csv included, writes CSV.
            default:
                file = System.IO.Path.Combine(Folder(), $"{safe}_{stamp}.csv");
                content = Export.GenerateCsv(headers, rows, r => r);
                break;
        }

        await Export.SaveToFileAsync(file, content);
        Open(file);
        return file;
    }

    public enum Kind
    {
        Csv,
        Excel,
        Print
    }
}

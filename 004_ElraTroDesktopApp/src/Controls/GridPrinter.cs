using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.App.Controls;

/// <summary>Prints a grid as a paged HTML document (headers repeat per page) through the print preview.</summary>
public static class GridPrinter
{
    /// <summary>The document's head: title, company and the scope line under it.</summary>
    public sealed record PagedDocument(string Title, string CompanyName, string Scope);

    public static PagedDocument BuildPagedDocument(string title, string companyName, string scope) =>
        new(title, companyName, scope);

    public static Task PrintAsync(Window owner, DataGrid grid, string title, PagedDocument document)
    {
        var (headers, rows) = GridTable.Read(grid);
        var html = new ReportExportService().GenerateHtml(document.Title, document.CompanyName, document.Scope, headers, rows, r => r);
        var file = Path.Combine(Path.GetTempPath(), ElraTro.Desktop.Core.Sharing.ShareText.SafeFileName(title) + ".html");
        File.WriteAllText(file, html);
        PrintPreviewService.ShowFile(title, file);
        return Task.CompletedTask;
    }
}

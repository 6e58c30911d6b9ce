using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.App.Controls;

/// <summary>What the Excel copy of a grid is headed with.</summary>
public sealed class ExcelReportOptions
{
    public string Title { get; init; } = string.Empty;
    public string PageSize { get; init; } = "A4";
    public string Subtitle { get; init; } = string.Empty;
}

/// <summary>Opens a grid in Excel: its rows as shown, as a spreadsheet file opened with the default program.</summary>
public static class GridExcelView
{
    public static async Task OpenAsync(Window owner, DataGrid grid, ExcelReportOptions options)
    {
        var (headers, rows) = GridTable.Read(grid);
        var export = new ReportExportService();
        var xml = export.GenerateXmlSpreadsheet(options.Title, options.Title, headers, rows, r => r,
            options.Subtitle, GridSettings.GetCompanyName());
        var file = Path.Combine(Path.GetTempPath(), ElraTro.Desktop.Core.Sharing.ShareText.SafeFileName(options.Title) + ".xml");
        await export.SaveToFileAsync(file, xml);
        GridExport.OpenWithDefaultApp(file);
    }
}

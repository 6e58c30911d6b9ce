using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.App.Controls;

/// <summary>
/// A grid's rows as shown: the titles of its visible columns and, per row, each bound column's
/// text (template columns, which bind nothing, are left blank).
/// </summary>
internal static class GridTable
{
    public static (List<string> Headers, List<object?[]> Rows) Read(DataGrid grid)
    {
        var columns = grid.Columns.Where(c => c.IsVisible && !ErpGrid.IsSpacer(c)).OrderBy(c => c.DisplayIndex).ToList();
        var headers = columns.Select(ErpGrid.GetColumnTitle).ToList();
        var rows = new List<object?[]>();
        foreach (var item in grid.ItemsSource?.Cast<object?>() ?? Enumerable.Empty<object?>())
            rows.Add(columns.Select(c => Cell(c, item)).ToArray());
        return (headers, rows);
    }

    private static object? Cell(DataGridColumn column, object? item)
    {
        if (column is not DataGridBoundColumn { Binding: Binding { Path: { Length: > 0 } path } binding }) return null;
        object? value = item;
        foreach (var part in path.Split('.'))
            value = value?.GetType().GetProperty(part)?.GetValue(value);
        return binding.StringFormat is { Length: > 0 } format && value is not null
            ? string.Format(format, value)
            : value;
    }
}

/// <summary>Saves a grid as CSV and opens files with their default program.</summary>
public static class GridExport
{
    public static string ToCsv(DataGrid grid)
    {
        var (headers, rows) = GridTable.Read(grid);
        return new ReportExportService().GenerateCsv(headers, rows, r => r);
    }

    public static void OpenWithDefaultApp(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}

/// <summary>Settings shared by the grid tools.</summary>
public static class GridSettings
{
    /// <summary>The current company's name, as on the report letterhead ("" before one is open).</summary>
    public static string GetCompanyName() => ReportLetterhead.Current?.Name ?? string.Empty;
}

/*
 * Shared export helper for report screens. It builds a period label from two optional bounds and
 * saves the rows on screen through ReportFiles. The outcome is reported through status and error
 * callbacks instead of exceptions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BranoRel.Application.Features.Vouchers.Returns;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElraTro.Desktop.App.ViewModels;

internal static class ScreenExport
{
    /// <summary>
    /// If either bound is missing, the period is an empty string.
    /// </summary>
    public static string Period(System.DateTimeOffset? from, System.DateTimeOffset? to) =>
        from == null || to == null ? string.Empty : $"{from.Value:dd-MMM-yyyy} to {to.Value:dd-MMM-yyyy}";

    public static async Task RunAsync(ReportFiles.Kind kind, string title, string period,
        string[] headers, IReadOnlyList<object[]> rows, Action<string> status, Action<string> error,
        params (string Label, string Value)[] summary)
    {
        // Any earlier error message is cleared before a new attempt.
        error(null);
        if (rows.Count == 0) { status("Nothing to export - no rows on screen."); return; }
        try
        {
            // An empty summary is passed as null. A null path is reported as nothing exported.
            var path = await ReportFiles.SaveAsync(kind, title, period, headers, rows, summary.Length == 0 ? null : summary);
            status(path == null ? "Nothing to export." : "Saved to " + path);
        }
        catch (Exception ex) { error("Not exported: " + ex.Message); }
    }
}

using BranoRel.Application.Features.AuditLogs.Queries;
using System;
using System.Globalization;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One flattened audit change for the grid.
/// For a Price-Master change this carries the figures that were requested in #572: what the price
/// is, what it changed to, the difference, and what version it was replacing.
/// </summary>
public sealed class AuditChangeRow
{
    public AuditChangeRow(AuditChangeDto c)
    {
        Change = c;
        // The invariant culture keeps the month abbreviation in English whatever the user's
        // locale, e.g. "05-Mar-2024 14:30".
        When = c.OccurredAtUtc.ToLocalTime().ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture);

        if (c.Difference is { } d)
        {
            // The sign is written separately and the magnitude formatted from Math.Abs so zero
            // shows no sign; en-IN grouping gives e.g. -125000.5 as "-1,25,000.5 (-12.5%)".
            var sign = d > 0 ? "+" : d < 0 ? "-" : "";
            Difference = sign + Math.Abs(d).ToString("#,##0.##", CultureInfo.GetCultureInfo("en-IN")) +
                         (c.ChangePercent is { } p ? $" ({(p > 0 ? "+" : "")}{p:0.0}%)" : "");
        }
    }

    public AuditChangeDto Change { get; }

    public string When { get; }
    public string User => Change.UserName ?? "System";
    public string Record => Change.RecordName;
    public string Action => Change.Action;
    public string Field => Change.Field;
    public string Before => Change.Before ?? "—";
    public string After => Change.After ?? "—";
    /// <summary>
    /// Stays empty when the change carries no Difference, such as non-price edits.
    /// </summary>
    public string Difference { get; } = string.Empty;
    public string Major => Change.IsMajor ? "⚠ Major" : string.Empty;
}

using System.Collections.Generic;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Controls;

/// <summary>
/// The appearance profile of one grid's view: the row height and the <b>column structure</b>
/// (headers, widths, alignment, visibility and display position), keyed by column name
/// case-insensitively — <b>never the rows</b>.
/// </summary>
public class ErpGridLayoutState
{
    public double? RowHeight { get; set; }
    /// <summary>
    /// Column names match regardless of case, so "Amount" and "amount" share one entry.
    /// </summary>
    public Dictionary<string, ErpGridColumnState> Columns { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One column's saved look. Fields absent from a saved profile fall back to the defaults below,
/// which leave the column as authored.
/// </summary>
public class ErpGridColumnState
{
    public string Header { get; set; }
    /// <summary>
    /// Null means no width was stored.
    /// </summary>
    public double? Width { get; set; }
    /// <summary>
    /// When true, StarValue sizes the column and Width does not.
    /// </summary>
    public bool IsStar { get; set; }
    /// <summary>
    /// Stored as text rather than as an alignment value.
    /// </summary>
    public string Align { get; set; }

    /// <summary>
    /// The stored multiplier of a Star column — e.g. 2 for a column authored <c>2*</c>.
    /// Defaults to 1, so a layout written without this field keeps its proportions. Ignored for
    /// Pixel columns (their <see cref="Width"/> is the width).
    /// </summary>
    public double StarValue { get; set; } = 1;

    /// <summary>Whether the column is shown. Defaults true — a profile without this field
    /// never hides a column.</summary>
    public bool IsVisible { get; set; } = true;

    /// <summary>The displayed (left→right) position; <c>-1</c> = the column's authored position
    /// (a position-blind profile, or a column this profile never placed).</summary>
    public int DisplayIndex { get; set; } = -1;
}

using System.Linq;
using Avalonia;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One row for the reports data grid: the column cells plus flags and indentation derived from
/// the row's kind (so the engine stays UI-agnostic). Group rows can be expanded or collapsed.
/// </summary>
public sealed class ReportGridRow
{
    public ReportGridRow(string[] cells, ReportRowInfo info, int sourceIndex, bool isExpanded)
    {
        Cells = cells;
        Info = info;
        SourceIndex = sourceIndex;
        IsExpanded = isExpanded;
    }

    public string[] Cells { get; }
    public ReportRowInfo Info { get; }

    /// <summary>Index of this row within the report's full source list; -1 for an inserted
    /// section spacer.</summary>
    public int SourceIndex { get; }

    /// <summary>This row's group value is expanded.</summary>
    public bool IsExpanded { get; }

    /// <summary>A grouping-header row (click to expand/collapse).</summary>
    public bool IsGroup => Info.Kind == ReportRowKind.Group;

    /// <summary>A computed total row.</summary>
    public bool IsTotal => Info.Kind is ReportRowKind.MinorTotal or ReportRowKind.MajorTotal;

    /// <summary>A blank row inserted after a grouping total to separate the parts a
    /// breakdown is merged from (never interactive, no result-row index).</summary>
    public bool IsSpacer => SourceIndex < 0;

    /// <summary>A blank, non-interactive spacer row with the given column count.</summary>
    public static ReportGridRow Spacer(int columns) => new(
        new string[columns], new ReportRowInfo { Kind = ReportRowKind.Spacer }, -1, true);

    /// <summary>The row can expand/collapse (a group or a sub-group level).</summary>
    public bool CanExpand => Info.Key != null;

    /// <summary>First column text, with an expand/collapse caret on expandable rows.</summary>
    public string? FirstCell => CanExpand ? (IsExpanded ? "▾ " : "▸ ") + Cells.FirstOrDefault() : Cells.FirstOrDefault();

    /// <summary>Indentation per level; rows that cannot expand sit a little further in.</summary>
    public Thickness Indent => new(Info.Level * 18 + (CanExpand ? 0 : Info.Level > 0 ? 14 : 0), 0, 0, 0);
}

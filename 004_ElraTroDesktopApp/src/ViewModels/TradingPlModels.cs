using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One flat display row — what a staggered P&amp;L family actually draws.
///
/// The UI does not derive geometry: every row is pre-resolved (text, ink,
/// background, weight, column placement) and the view only lays it out.
/// </summary>
public sealed record TradingPlCell(
    string Text,
    IBrush Brush,
    FontWeight Weight,
    int Column,
    double Width)
{
    /// <summary>Cell background — highlights the active period band.</summary>
    public IBrush Background { get; init; } = Brushes.Transparent;

    /// <summary>Hover tip set by the <b>view</b>, not the data layer.</summary>
    public string? Tip { get; init; }
}

/// <summary>A column header, positioned exactly like the cells beneath it.</summary>
public sealed record TradingPlColumnHead(string Text, string? Tip, double Width);

/// <summary>
/// A row plus its resolved presentation. Collection-valued because one logical
/// row can render three ways: a single growing cell (sections, total,
/// accounts), a per-ledger matrix row, or the column totals strip.
/// </summary>
public sealed class TradingPlLineItem
{
    /// <summary>
    /// Cells are stored as given; the row and its cells are fixed after construction.
    /// </summary>
    public TradingPlLineItem(
        TradingPlRow row,
        IReadOnlyList<TradingPlCell> cells)
    {
        Row = row;
        Cells = cells;
    }

    public TradingPlRow Row { get; }

    /// <summary>Pre-sized, pre-placed cells for this row's rendering.</summary>
    public IReadOnlyList<TradingPlCell> Cells { get; }

    /// <summary>Section card vs. other rows.</summary>
    public bool IsSection => Row.Kind == TradingPlRowKind.Section;
    /// <summary>
    /// The result row gets the bold weight, largest size and green tint.
    /// </summary>
    public bool IsResult => Row.Kind == TradingPlRowKind.Result;

    public string Label => Row.Label;

    /// <summary>Whether the chevron asks to be clicked — only genuine breakdowns.</summary>
    public bool CanExpand => Row.CanExpand;

    /// <summary>The affordance: a filled right-pointing triangle while collapsed.</summary>
    public bool ShowChevronRight => Row.CanExpand && !Row.IsExpanded;

    /// <summary>...and a down-pointing one once opened. The swap signals the state.</summary>
    public bool ShowChevronDown => Row.CanExpand && Row.IsExpanded;

    /// <summary>Chevron width is reserved on these rows, even on leaves, so titles align.</summary>
    public bool ShowChevronSlot => Row.Kind is
        TradingPlRowKind.Account or TradingPlRowKind.Movement or TradingPlRowKind.GrossProfit;

    /// <summary>
    /// Clickable when the row expands, points at a ledger, or is the cashflow summary; that last
    /// one qualifies even with no breakdown and no ledger.
    /// </summary>
    public bool IsActionable => Row.CanExpand || Row.LedgerId.HasValue || Row.Kind == TradingPlRowKind.CashflowSummary;

    /// <summary>
    /// Only Account and Movement rows indent, at 20 per level: a level-2 account gets a left margin
    /// of 40, while every other kind sits flush whatever its Level.
    /// </summary>
    public Thickness Indent => new((Row.Kind is TradingPlRowKind.Account or TradingPlRowKind.Movement) ? Row.Level * 20 : 0, 0, 0, 0);
    public FontWeight Weight => Row.Kind switch
    {
        TradingPlRowKind.Section or TradingPlRowKind.Result => FontWeight.Bold,
        TradingPlRowKind.CashflowSummary or TradingPlRowKind.GrossProfit => FontWeight.SemiBold,
        TradingPlRowKind.Grand or TradingPlRowKind.Total => FontWeight.SemiBold,
        TradingPlRowKind.Movement => Row.Level == 1 ? FontWeight.SemiBold : FontWeight.Normal,
        _ => FontWeight.Normal,
    };
    public FontStyle Style => Row.Kind == TradingPlRowKind.Equation ? FontStyle.Italic : FontStyle.Normal;
    /// <summary>
    /// Result rows are largest at 14, sections smallest at 12, and every other kind shares 13.5.
    /// </summary>
    public double Size => Row.Kind == TradingPlRowKind.Section ? 12 : Row.Kind == TradingPlRowKind.Result ? 14 : 13.5;

    public IBrush NameBrush => Row.Kind switch
    {
        TradingPlRowKind.Section => ReportInk.Muted,
        TradingPlRowKind.Equation => ReportInk.Muted,
        TradingPlRowKind.Account when Row.LedgerId.HasValue => ReportInk.Link,
        _ => ReportInk.Text,
    };

    /// <summary>
    /// Each read builds a new SolidColorBrush for the three tinted kinds, so two reads never return
    /// the same instance; every other kind shares Brushes.Transparent.
    /// </summary>
    public IBrush Background => Row.Kind switch
    {
        TradingPlRowKind.Result => new SolidColorBrush(Color.Parse("#F1F8E9")),
        TradingPlRowKind.Total => new SolidColorBrush(Color.Parse("#FAFAFA")),
        TradingPlRowKind.CashflowSummary or TradingPlRowKind.GrossProfit => new SolidColorBrush(Color.Parse("#F7F9FC")),
        _ => Brushes.Transparent,
    };

    // Top rule separating summary rows from the rows above.
    public Thickness RowBorder => Row.Kind is TradingPlRowKind.CashflowSummary or TradingPlRowKind.Total or TradingPlRowKind.Result or TradingPlRowKind.GrossProfit
        ? new Thickness(0, 1, 0, 0)
        : new Thickness(0);
}

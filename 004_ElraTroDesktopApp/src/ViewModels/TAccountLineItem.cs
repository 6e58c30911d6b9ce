/*
 * Carries one T-account row's name, amount and flags, and turns them into the indent, chevrons,
 * amount text, font and brushes that the row template binds to. Every derived value is recomputed
 * each time it is read.
 */
using Avalonia;
using Avalonia.Media;
using ElraTro.Desktop.Core.Reports;
using System;

namespace ElraTro.Desktop.App.ViewModels;

// One row of the Tally T-account, plus every display flag its template reads.
public record TAccountLineItem(
    string   Name,
    decimal  Amount,
    Guid?    LedgerId     = null,
    bool     IsHeader     = false,
    bool     IsSubtotal   = false,
    bool     IsResult     = false,
    bool     IsChild      = false,
    string?  AccentColor  = null,
    string?  Subtitle     = null,
    int      Level        = 0,
    Guid?    GroupId      = null,
    bool     CanExpand    = false,
    bool     IsExpanded   = false,
    bool     IsStockDetail = false,
    bool     IsDifference = false,
    bool     IsGroup      = false,
    bool     OpensProfitAndLoss  = false,
    bool     OpensStockSummary   = false)
{
    /// <summary>
    /// Groups indent 16 per level and stock detail rows a fixed 16. Other nested rows add 20 more,
    /// so a row at Level 2 gets a left margin of 52.
    /// </summary>
    public Thickness Indent =>
        IsGroup ? new Thickness(Level * 16, 0, 0, 0)
      : IsStockDetail ? new Thickness(16, 0, 0, 0)
      : Level == 0 ? new Thickness(0)
      : new Thickness(Level * 16 + 20, 0, 0, 0);

    public string DisplayName => Name;

    public bool ShowChevronRight => CanExpand && !IsExpanded;

    public bool ShowChevronDown => CanExpand && IsExpanded;

    public bool ShowChevronSlot => IsGroup;

    /// <summary>
    /// A zero amount shows as blank unless the row is a result or a header. Other amounts get two
    /// decimals in the Fmt.India format.
    /// </summary>
    public string AmountText => Amount != 0 || IsResult || IsHeader ? Amount.ToString("N2", Fmt.India) : string.Empty;

    public bool IsLedgerLink => LedgerId is not null && LedgerId != Guid.Empty && !IsDifference;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, stock detail rows are always Normal. Results,
    /// non-group headers and top-level groups are Bold, and deeper groups are SemiBold.
    /// </summary>
    public FontWeight Weight => IsStockDetail ? FontWeight.Normal : IsResult || IsHeader && !IsGroup || IsGroup && Level == 0 ? FontWeight.Bold : IsGroup ? FontWeight.SemiBold : FontWeight.Normal;

    public FontStyle Style => IsStockDetail || IsDifference ? FontStyle.Italic : FontStyle.Normal;

    public double Size => IsStockDetail ? 12 : 13.5;

    /// <summary>
    /// An accent colour takes precedence and is parsed into a new brush on every read. Otherwise
    /// the brush is muted, link or plain ink, depending on the flags.
    /// </summary>
    public IBrush NameBrush => AccentColor is not null ? new SolidColorBrush(Color.Parse(AccentColor)) : IsStockDetail || IsDifference ? ReportInk.Muted : IsLedgerLink ? ReportInk.Link : ReportInk.Text;

    public IBrush AmountBrush => AccentColor is not null ? new SolidColorBrush(Color.Parse(AccentColor)) : IsStockDetail || IsDifference ? ReportInk.Muted : ReportInk.Text;
}

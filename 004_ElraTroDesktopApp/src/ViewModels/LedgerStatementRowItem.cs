using System;
using System.Globalization;
using Avalonia.Media;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Normalized row item for the Statement list. Eliminates XAML.DateOnly converters by 
/// pre-formatting all display strings and weights in the properties.
/// </summary>
public record LedgerStatementRowItem(
    DateOnly VoucherDate,
    string VoucherNumber,
    string VoucherType,
    string Particulars,
    decimal DebitAmount,
    decimal CreditAmount,
    decimal RunningBalance,
    string RunningSide,
    Guid VoucherId,
    bool IsSummary = false,
    string Category = "",
    decimal? Cogs = null,
    decimal? GrossProfit = null,
    decimal? GrossProfitPercent = null,
    string? Narration = null,
    bool ShowBalance = true,
    bool IsOpening = false)
{
    /// <summary>
    /// Optional profit columns stay blank when the value is absent, so rows without them show
    /// nothing rather than a zero.
    /// </summary>
    public string CogsText => Cogs.HasValue ? Fmt.Amt(Cogs.Value) : string.Empty;
    public string GrossProfitText => GrossProfit.HasValue ? Fmt.Amt(GrossProfit.Value) : string.Empty;
    /// <summary>
    /// Percent uses one decimal place with the Fmt.India culture, e.g. 12.345 shows as "12.3%".
    /// </summary>
    public string GrossProfitPercentText => GrossProfitPercent.HasValue
        ? $"{GrossProfitPercent.Value.ToString("0.0", Fmt.India)}%"
        : string.Empty;

    /// <summary>Green for a profit, red for a loss, as the gross-profit chip colours them.</summary>
    public IBrush ProfitBrush => GrossProfit < 0 ? ReportInk.Loss : ReportInk.Profit;

    /// <summary>Formatted "dd-MMM-yyyy" date string — empty for summary rows.</summary>
    public string DateText => IsSummary ? string.Empty : VoucherDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>Formatted debit amount string — empty for summary rows.</summary>
    public string DebitText => IsSummary ? string.Empty : Fmt.Amt(DebitAmount);

    /// <summary>Formatted credit amount string — empty for summary rows.</summary>
    public string CreditText => IsSummary ? string.Empty : Fmt.Amt(CreditAmount);

    /// <summary>Formatted running balance with Cr/Dr side suffix.</summary>
    public string BalanceText => (ShowBalance || IsSummary)
        ? Fmt.AmtZero(RunningBalance) + (RunningSide.StartsWith("C", StringComparison.OrdinalIgnoreCase) ? " Cr" : " Dr")
        : string.Empty;

    /// <summary>Pre-computed font weight — Bold for summary rows.</summary>
    public FontWeight Weight => IsSummary && !IsOpening ? FontWeight.Bold : FontWeight.Normal;

    /// <summary>True for normal voucher rows (not summary rows).</summary>
    public bool IsVoucher => !IsSummary;

    /// <summary>True for summary rows (Opening/Closing) except opening.</summary>
    public bool IsClosing => IsSummary && !IsOpening;

    /// <summary>Contra strip text if Particulars carries a meaningful contra account.</summary>
    public string? ContraText =>
        !IsSummary && !string.IsNullOrWhiteSpace(Particulars) && Particulars != Narration && Particulars != VoucherType
        ? Particulars
        : null;

    /// <summary>
    /// Lets the view toggle the contra strip without comparing against null in XAML.
    /// </summary>
    public bool HasContra => ContraText != null;

    /// <summary>Narration text; Particulars for summary rows.</summary>
    public string NarrationText => IsSummary ? Particulars : Narration ?? string.Empty;
}

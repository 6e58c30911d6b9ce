using System;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The metric card model displayed on the dashboard.
/// </summary>
public record MetricCard(string Title, string Value, string Subtitle, string AccentColor, string Trend);

/// <summary>
/// The quick action (voucher type) information.
/// </summary>
public record QuickActionTile(string Key, string Label, string Description, string Route);

/// <summary>
/// The Recent Vouchers table row.
/// </summary>
public record RecentVoucherRow(Guid Id, string Number, string Type, string Date, string Amount, string Narration, bool IsCancelled);

/// <summary>
/// The Today / Yesterday / This Month / Last Month card.
/// </summary>
public record PeriodCard(
    string Title,
    string Compare,
    string Sales,
    string Change,
    bool IsUp,
    bool HasChange,
    string Purchase,
    string Profit,
    string Margin,
    string ReportKey);

/// <summary>
/// The Cash in Hand / Bank Balance card.
/// </summary>
public record MoneyTile(string Title, string Value, string Note, bool IsWarning, string ReportKey);

/*
 * Defines small display models for ERP pickers and the Outstanding dashboard. Print and
 * financial-year choices show their label when a control falls back to ToString. One record holds
 * a flat outstanding-bill row. An ageing-bucket card raises change notifications for its amount,
 * bill count and selection.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraTro.Desktop.App.ViewModels;

public sealed record PrintChoice(string Code, string Label)
{
    public override string ToString() => Label;
}

public sealed record FinancialYearChoice(DateOnly Start)
{
    /// <summary>
    /// Only Start.Year is used, so Start 2024-04-01 gives "2024-25 (1-Apr-2024 to 31-Mar-2025)";
    /// the two-digit suffix wraps, so 2099 yields "2099-00".
    /// </summary>
    public string Label => $"{Start.Year}-{(Start.Year + 1) % 100:00} (1-Apr-{Start.Year} to 31-Mar-{Start.Year + 1})";
    public override string ToString() => Label;
}

public record OutstandingBillDisplayItem(
    string     PartyName,
    string     AccountGroupName,
    string     BillReference,
    DateOnly?  DueDate,
    int?       OverdueDays,
    decimal    OriginalAmount,
    decimal    PendingAmount,
    Guid       LedgerId,
    string?    InvoiceNumber  = null,
    DateOnly?  InvoiceDate    = null,
    bool       IsOnAccount    = false,
    string?    PartyPhone     = null);

/// <summary>
/// One ageing bucket card on the Outstanding dashboard. Tone ("warn"/"danger") drives the
/// card accents.
/// </summary>
public partial class OutstandingBucketCard : ObservableObject
{
    public OutstandingBucketCard(string key, string label, string tone)
    {
        Key = key;
        Label = label;
        Tone = tone;
    }

    public string Key { get; }
    public string Label { get; }
    public string Tone { get; }
    /// <summary>
    /// The comparison is case-sensitive, so any other tone leaves both flags false.
    /// </summary>
    public bool IsWarn => Tone == "warn";
    public bool IsDanger => Tone == "danger";

    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private int _billCount;
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Only exactly one is singular, so zero reads "0 bills".
    /// </summary>
    public string CountText => BillCount == 1 ? "1 bill" : $"{BillCount} bills";

    // CountText depends on BillCount, so its change notification is raised here.
    partial void OnBillCountChanged(int value) => OnPropertyChanged(nameof(CountText));
}

/*
 * Holds a month row of the register with display-ready text cells and a bold weight for total
 * rows, plus a column record that turns a voucher row item into a cell value.
 */
using Avalonia.Media;
using ElraTro.Desktop.Core;
using ElraTro.Desktop.Core.Reports;
using ElraTro.Desktop.Client.Services;
using ElraTro.Desktop.Client.Models;
using System;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>A month row of the register with pre-formatted cells.</summary>
public record RegisterMonthRow(string Month, DateOnly Start, DateOnly End, int Count, decimal Amount,
    bool IsTotal = false, decimal Taxable = 0m, decimal Tax = 0m, decimal Balance = 0m)
{
    /// <summary>
    /// A zero count shows as an empty cell rather than "0".
    /// </summary>
    public string CountText => Count == 0 ? string.Empty : Count.ToString("N0", Fmt.India);
    public string AmountText => Fmt.Amt(Amount);
    public string TaxableText => Fmt.Amt(Taxable);
    public string TaxText => Fmt.Amt(Tax);
    public string BalanceText => Fmt.Amt(Balance);
    /// <summary>
    /// Total rows render in bold.
    /// </summary>
    public FontWeight Weight => IsTotal ? FontWeight.Bold : FontWeight.Normal;
}

/// <summary>One output column of the register grid.</summary>
public sealed record RegisterColumn(string Header, bool IsNumber, bool VisibleByDefault, Func<VoucherRegisterRowItem, object> Value);

using System;
using CommunityToolkit.Mvvm.ComponentModel;
using BranoRel.Application.Features.PaymentApprovals.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// A payable supplier row in the payment pick list. The row is flagged
/// overdue when its earliest due date is before the selected pay-date.
/// </summary>
public partial class ProposeRow : ObservableObject
{
    public ProposeRow(PayableSupplierDto creditor, DateOnly asOf)
    {
        Creditor = creditor;
        // A supplier with no due date is never overdue. A due date equal to the pay-date is not
        // overdue either, because the check is strictly before.
        IsOverdue = creditor.EarliestDueDate is { } d && d < asOf;
    }

    public PayableSupplierDto Creditor { get; }
    public bool IsOverdue { get; }
    public string Group => Creditor.GroupName ?? "-";
    /// <summary>
    /// The month abbreviation follows the current culture.
    /// </summary>
    public string DueText => Creditor.EarliestDueDate is { } d ? d.ToString("dd-MMM-yyyy") : "-";
    public string DueColor => IsOverdue ? "#B91C1C" : "#0F172A";
    public string AgeText => Creditor.OldestBillAgeDays is { } d ? $"{d}d" : "-";
    /// <summary>
    /// More than 90 days is red, 31 to 90 is amber, and 30 days or fewer (or no bill age) is grey.
    /// For example, 30 days shows grey and 31 shows amber.
    /// </summary>
    public string AgeBg => Creditor.OldestBillAgeDays is > 90 ? "#FEE2E2"
        : Creditor.OldestBillAgeDays is > 30 ? "#FEF3C7" : "#F1F5F9";

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private decimal _amount;

    partial void OnIsSelectedChanged(bool value)
    {
        // Picking a row fills its balance automatically (a
        // blank amount would otherwise push zero and fail validation).
        // UNCHECKING clears it so a re-tick always re-fills from the
        // full balance rather than reviving stale/edited amounts.
        if (value && Amount <= 0) Amount = Creditor.TotalPending;
        if (!value) Amount = 0;
    }

    /// <summary>
    /// Unticking sets Amount to 0, which lands here and does not re-pick the row. A positive typed
    /// amount picks the row, and the selection handler then keeps it because it is above zero.
    /// </summary>
    partial void OnAmountChanged(decimal value)
    {
        // Typing an amount into a row picks that row even before the
        // Pick checkbox is ticked; the amount stays once the row is picked.
        if (value > 0 && !IsSelected) IsSelected = true;
    }
}

/// <summary>
/// A funding account row. Picking it pre-fills a default "use" amount:
/// the fund's full amount available for payment.
/// </summary>
public partial class FundRow : ObservableObject
{
    public FundRow(FundProvisionDto fund) => Fund = fund;

    public FundProvisionDto Fund { get; }
    public string Group => Fund.GroupName ?? "-";
    public bool IsOverdraft => Fund.IsOverdraftLedger;
    // Negative balance → red.
    public string BalanceColor => Fund.Balance < 0 ? "#B91C1C" : "#0F172A";
    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// Unlike the supplier row, typing a use amount here does not pick the fund.
    /// </summary>
    [ObservableProperty] private decimal _useAmount;

    partial void OnIsSelectedChanged(bool value)
    {
        // Picking a fund pre-fills its default use amount: the full
        // available amount, never below zero. Unchecking clears it.
        if (value && UseAmount <= 0) UseAmount = Math.Max(0m, Fund.AvailableForPayment);
        if (!value) UseAmount = 0;
    }
}

/// <summary>Creditor group filter choice (checkbox row). Nested
/// sub-groups show their parent group for context.</summary>
public partial class CreditorGroupChoice : ObservableObject
{
    public CreditorGroupChoice(AccountGroupOptionDto g, bool selected)
    {
        Group = g;
        // Set through the field so that building the list raises no change notification.
        _isSelected = selected;
    }

    public AccountGroupOptionDto Group { get; }

    public string Label => string.IsNullOrEmpty(Group.ParentGroupName)
        ? $"{Group.Name} ({Group.ImmediateLedgerCount})"
        : $"{Group.Name}  ·  under {Group.ParentGroupName} ({Group.ImmediateLedgerCount})";

    [ObservableProperty] private bool _isSelected;
}

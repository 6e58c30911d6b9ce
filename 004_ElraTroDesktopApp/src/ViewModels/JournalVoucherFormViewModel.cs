/*
 * Supplies the two balance sides offered for voucher lines and an observable bill-allocation row
 * whose generated properties raise change notifications for bound fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Services;
using BranoRel.Domain.Enums;
using System;
using System.Collections.Generic;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Supported balance sides for voucher line entry.</summary>
public static class VoucherSides
{
    /// <summary>
    /// Created once and shared, listing Debit before Credit.
    /// </summary>
    public static IReadOnlyList<BalanceType> All { get; } = new[] { BalanceType.Debit, BalanceType.Credit };
}

/// <summary>A single bill-wise allocation row.</summary>
public partial class BillAllocationModel : ObservableObject
{
    /// <summary>
    /// New rows start as a new reference.
    /// </summary>
    [ObservableProperty] private BillRefType _refType = BillRefType.NewReference;
    [ObservableProperty] private string _billReference = string.Empty;
    [ObservableProperty] private decimal _amount;
    /// <summary>
    /// Nullable, so a row may carry no due date.
    /// </summary>
    [ObservableProperty] private DateOnly? _dueDate;
}

/*
 * Wraps one returnable item as a selectable row on a return screen. The return quantity starts at
 * the full returnable amount. Selection and quantity keep each other consistent. Value is
 * recomputed and Changed is raised so a listener can refresh totals.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using BranoRel.Application.Features.Vouchers;
using BranoRel.Application.Features.Vouchers.Returns;
using BranoRel.Shared.Enums;
using System;

namespace ElraTro.Desktop.App.ViewModels;

public partial class ReturnLineRow : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private decimal _returnQuantity;

    public ReturnLineRow(ReturnableItemDto item)
    {
        Item = item;
        // The field is set directly so the change handler, with its clamping and Changed event,
        // does not run during construction.
        _returnQuantity = item.QuantityReturnable;
    }

    public ReturnableItemDto Item { get; }
    public Guid ItemLineId => Item.ItemLineId;
    public string Name => Item.StockItemName;
    public string Unit => Item.Unit ?? "";
    public decimal Billed => Item.QuantityBilled;
    public decimal Returned => Item.QuantityReturned;
    public decimal Returnable => Item.QuantityReturnable;
    public decimal Rate => Item.Rate;
    public decimal UnitValue => Item.UnitValue;
    public bool CanReturn => Returnable > 0;

    /// <summary>
    /// Unselected rows count as zero. For example, a UnitValue of 12.345 times 3 is 37.035, which
    /// rounds away from zero to 37.04.
    /// </summary>
    public decimal Value => decimal.Round(
        UnitValue * (IsSelected ? ReturnQuantity : 0m), 2, MidpointRounding.AwayFromZero);

    partial void OnIsSelectedChanged(bool value)
    {
        // Selecting a row with nothing returnable is undone. The reassignment re-enters this
        // handler with false, which notifies, so returning here avoids notifying twice.
        if (value && !CanReturn) { IsSelected = false; return; }
        OnPropertyChanged(nameof(Value));
        Changed?.Invoke();
    }

    partial void OnReturnQuantityChanged(decimal value)
    {
        // The quantity is clamped to the range 0 to Returnable, so with Returnable 5 an entry of 8
        // becomes 5. The re-entered handler then notifies.
        if (value < 0) { ReturnQuantity = 0; return; }
        if (value > Returnable) { ReturnQuantity = Returnable; return; }
        // A positive quantity selects the row automatically. That runs OnIsSelectedChanged, which
        // also raises Changed, so listeners may hear it twice.
        if (value > 0 && !IsSelected && CanReturn) IsSelected = true;
        OnPropertyChanged(nameof(Value));
        Changed?.Invoke();
    }

    public event Action? Changed;
}

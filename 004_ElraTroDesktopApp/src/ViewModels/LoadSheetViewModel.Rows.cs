/*
 * Immutable records hold a load sheet's totals and its per-item rows, each item carrying its
 * per-party drops and deriving display text from its own fields.
 */
using System;
using System.Collections.Generic;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
namespace ElraTro.Desktop.App.ViewModels;
public sealed record LoadSheetTotalsRow(int Parties, int Bills, int Items, decimal Quantity, decimal Amount, decimal Weight);
public sealed record LoadSheetItemDropRow(int Sequence, string PartyName, string VoucherNumber, decimal Quantity);
public sealed record LoadSheetItemRow(Guid StockItemId, string ItemName, string ItemCode, string? GroupName, string UnitName, decimal Quantity, string? AlternateUnitName, decimal? AlternateQuantity, string PackText, decimal Amount, decimal Weight, int Drops, List<LoadSheetItemDropRow> DropDetails, decimal AmountWithTax = 0)
{
    /// <summary>
    /// Trim drops the trailing space when UnitName is empty; the "= alternate" part appears only
    /// when AlternateQuantity has a value.
    /// </summary>
    public string QuantityText => $"{LoadSheetFormat.Qty(Quantity)} {UnitName}".Trim() + (AlternateQuantity is decimal alt ? $" = {LoadSheetFormat.Qty(alt)} {AlternateUnitName}".TrimEnd() : string.Empty);
    /// <summary>
    /// Drops 1, null GroupName and Weight 0 give "No group · 1 drop"; weight is shown only when
    /// positive.
    /// </summary>
    public string SubText => $"{GroupName ?? "No group"} · {Drops} drop{(Drops == 1 ? string.Empty : "s")}" + (Weight > 0 ? $" · {LoadSheetFormat.Qty(Weight)} wt" : string.Empty);
}

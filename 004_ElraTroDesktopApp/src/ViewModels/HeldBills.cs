using System;
using System.Collections.Generic;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// A line of a sales bill that was put aside to be recalled later.
/// </summary>
public sealed record HeldBillItem(
    Guid StockItemId, decimal Quantity, decimal Rate, decimal DiscountPercent,
    decimal FreeQuantity, decimal DiscountValue = 0m, bool IsInward = true, bool UseAlternateUnit = false);

/// <summary>
/// A whole bill put aside for recall; Id identifies it and SavedAt records when it was held, with
/// ledgers left null when not yet chosen.
/// </summary>
public sealed record HeldBill(
    Guid Id, DateTimeOffset SavedAt, string Label,
    Guid VoucherTypeId, Guid? PartyLedgerId, Guid? ItemLedgerId, Guid? TaxLedgerId,
    string? Narration, string? Reference, string? BillReference,
    List<HeldBillItem> Items);

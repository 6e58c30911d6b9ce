/*
 * Immutable record with value equality over an identifier, date-only date, decimal value and text
 * narration.
 */
using System;

namespace ElraTro.Desktop.App.ViewModels;

public sealed record LedgerStockValueRow(
    Guid Id,
    DateOnly AsOfDate,
    decimal Value,
    string Narration);

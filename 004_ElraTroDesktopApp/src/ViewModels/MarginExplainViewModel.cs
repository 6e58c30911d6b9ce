/*
 * Immutable records carry margin explanation data for display: each sale with its cost sources,
 * and cost and gross profit totals per costing method.
 */
using System;
using System.Collections.Generic;

namespace ElraTro.Desktop.App.ViewModels;

public sealed record MarginCostSourceInfo(
    Guid? SourceVoucherId,
    DateOnly? SourceDate,
    string Source,
    string SourceCategory,
    string SourceTypeName,
    decimal Quantity,
    decimal Rate,
    decimal Amount,
    string Note)
{
    /// <summary>
    /// Without a voucher the label is just Source; otherwise a non-blank type name and a space go
    /// first, and a date, when present, follows in parentheses, e.g. "Purchase" and "P-12" with no
    /// date give "Purchase P-12".
    /// </summary>
    public string Label => SourceVoucherId is null
        ? Source
        : $"{(string.IsNullOrWhiteSpace(SourceTypeName) ? string.Empty : SourceTypeName + " ")}{Source}{(SourceDate is null ? string.Empty : $" ({SourceDate:dd-MMM-yyyy})")}";
}

public sealed record MarginExplainSaleInfo(
    Guid VoucherId,
    DateOnly VoucherDate,
    string VoucherNumber,
    string Category,
    decimal Quantity,
    decimal SalesValue,
    decimal Cost,
    decimal GrossProfit,
    decimal GrossProfitPercent,
    List<MarginCostSourceInfo> Sources);

public sealed record MarginMethodTotalInfo(
    string Method,
    string Name,
    decimal Cost,
    decimal GrossProfit,
    decimal GrossProfitPercent,
    bool IsCurrent);

using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>Lightweight row for invoice search results.</summary>
public sealed record ReturnableInvoiceDto(
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    string VoucherTypeName,
    Guid? PartyLedgerId,
    string PartyName,
    decimal Amount,
    decimal ReturnedAmount);

/// <summary>One returnable line from the original invoice.</summary>
public sealed record ReturnableItemDto(
    Guid ItemLineId,
    Guid StockItemId,
    string StockItemName,
    string Unit,
    decimal QuantityBilled,
    decimal QuantityReturned,
    decimal QuantityReturnable,
    decimal Rate,
    decimal Amount,
    decimal? GstRatePercent,
    decimal UnitValue);

/// <summary>Details of a specific invoice for return, including its returnable items.</summary>
public sealed record InvoiceForReturnDto(
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    string VoucherTypeName,
    Guid? PartyLedgerId,
    string PartyName,
    bool PartyIsCustomerAccount,
    decimal BillAmount,
    decimal ReturnedAmount,
    IReadOnlyList<ReturnableItemDto> Items);

/// <summary>User-entered quantity against one returnable source line.</summary>
public sealed record SalesReturnLineInput(Guid ItemLineId, decimal Quantity);

/*
 * Immutable records carrying one report: a header with a date range, a stock item and its unit,
 * and a supplier ledger, plus per-voucher lines and summary figures.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

public record KeyMaterialSupplierVoucherLineDto(
    Guid    VoucherId,
    DateOnly VoucherDate,
    string  VoucherNumber,
    string  Narration,
    decimal Quantity,
    decimal Rate,
    decimal Amount);

/// <summary>
/// TotalQty, TotalValue and AvgRate are stored exactly as passed in; nothing here derives them from
/// Lines.
/// </summary>
public record KeyMaterialSupplierVouchersDto(
    DateOnly                              FromDate,
    DateOnly                              ToDate,
    Guid                                  StockItemId,
    string                                ItemName,
    string                                Unit,
    Guid                                  SupplierLedgerId,
    string                                SupplierName,
    IReadOnlyList<KeyMaterialSupplierVoucherLineDto> Lines,
    decimal                               TotalQty,
    decimal                               TotalValue,
    decimal                               AvgRate);

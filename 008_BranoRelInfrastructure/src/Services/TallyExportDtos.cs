/*
 * Positional records that carry voucher lines, their bill allocations and stock item lines for
 * export, linked by Guid ids instead of object references.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Infrastructure.Services;

/// <summary>
/// Each voucher line nests its own bill allocations, which carry no ids of their own.
/// </summary>
public record VoucherLineExportDto(
    Guid Id,
    Guid VoucherId,
    Guid LedgerId,
    BalanceType Side,
    decimal Amount,
    IReadOnlyList<BillAllocationExportDto> BillAllocations);

public record BillAllocationExportDto(
    string BillReference,
    string BillType,
    decimal Amount);

public record VoucherItemLineExportDto(
    Guid VoucherId,
    Guid StockItemId,
    decimal Quantity,
    decimal Rate,
    decimal Amount,
    bool IsInward);

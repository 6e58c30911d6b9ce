/*
 * Declares a private record, usable only inside the partial calculator class, holding one stock
 * movement's voucher details, quantity, rate, amount and direction.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

public static partial class StockValuationCalculator
{
    /// <summary>
    /// Amount is a separate field, not computed from Quantity and Rate here.
    /// </summary>
    private sealed record CostMovement(
        Guid StockItemId, Guid VoucherId, DateOnly VoucherDate, DateTimeOffset CreatedAtUtc,
        string VoucherNumber, VoucherCategory Category, decimal Quantity, decimal Rate,
        decimal Amount, bool IsInward);
}

/*
 * Immutable positional records, compared by value, that carry margin-explanation results: one per
 * sale voucher and one total per costing method.
 */
namespace BranoRel.Application.Features.Reports.Queries;

using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System.Text.Json;

/// <summary>
/// Sources lists the cost-source rows attached to this sale.
/// </summary>
public record MarginExplainSaleDto(
    Guid VoucherId, DateOnly VoucherDate, string VoucherNumber, VoucherCategory Category,
    decimal Quantity, decimal SalesValue, decimal Cost, decimal GrossProfit, decimal GrossProfitPercent,
    IReadOnlyList<MarginCostSourceDto> Sources);

public record MarginMethodTotalDto(
    string Method, string Name,
    decimal Cost, decimal GrossProfit, decimal GrossProfitPercent, bool IsCurrent);

/*
 * Carries one stock item's DpPrice, with an optional source and date.
 */
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Quotations;

public record LastDpPriceDto(
    Guid StockItemId,
    decimal DpPrice,
    string? Source,
    DateOnly? AsOfDate);

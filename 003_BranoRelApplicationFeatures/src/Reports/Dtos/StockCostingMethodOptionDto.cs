/*
 * Pairs one stock-valuation method with its name and description, as listed in the costing
 * setting's options.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

public record StockCostingMethodOptionDto(StockCostingMethod Method, string Name, string Description);

/*
 * Declares immutable record types that carry margin-costing settings, their selectable options and
 * per-source cost lines as plain data for report queries.
 */
using BranoRel.Application.Common.Behaviors;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Common.Security;
using BranoRel.Domain.Enums;
using MediatR;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Method and ProductionCost are nullable while their Effective counterparts are not, so a record
/// can report an unset choice alongside a concrete value.
/// </summary>
public record MarginCostingDto(
    MarginCostingMethod? Method,
    MarginCostingMethod EffectiveMethod,
    string MethodName,
    string MethodDescription,
    ProductionCostBasis? ProductionCost,
    ProductionCostBasis EffectiveProductionCost,
    string ProductionCostName,
    string ProductionCostDescription,
    string Summary,
    IReadOnlyList<MarginCostingOptionDto> Methods,
    IReadOnlyList<MarginCostingOptionDto> ProductionCostOptions);

public record MarginCostingOptionDto(string Value, string Name, string Description);
/// <summary>
/// SourceVoucherId, SourceDate and SourceCategory are nullable, so a cost line can exist without a
/// linked voucher, date or category, while Quantity, Rate and Amount are non-nullable decimals.
/// </summary>
public record MarginCostSourceDto(
    Guid? SourceVoucherId,
    DateOnly? SourceDate,
    string Source,
    VoucherCategory? SourceCategory,
    string SourceTypeName,
    decimal Quantity,
    decimal Rate,
    decimal Amount,
    string Note);

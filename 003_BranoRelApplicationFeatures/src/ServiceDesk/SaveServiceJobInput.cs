/*
 * Immutable input carrying what is needed to save a service job: customer, item, purchase and
 * warranty details, problem, assignment, and estimate and advance amounts.
 */
using BranoRel.Domain.Entities.Service;

namespace BranoRel.Application.Features.ServiceDesk;

/// <summary>
/// Only the last two parameters default to null, so callers may omit just those.
/// </summary>
public sealed record SaveServiceJobInput(
    ServiceJobKind Kind,
    bool IsUrgent,
    Guid? CustomerLedgerId,
    string CustomerName,
    string? CustomerPhone,
    string? CustomerAddress,
    Guid? StockItemId,
    string? ItemName,
    string? Brand,
    string? Model,
    string? SerialNumber,
    string? Accessories,
    string? ConditionAtIntake,
    Guid? SalesVoucherId,
    string? BillNumber,
    DateOnly? PurchaseDate,
    int WarrantyMonths,
    string Problem,
    string? Diagnosis,
    string? AssignedTo,
    DateOnly? PromisedDate,
    decimal EstimateAmount,
    decimal AdvanceAmount,
    DateOnly? JobDate = null,
    Guid? AdvanceLedgerId = null);

/*
 * Declares three immutable read-side records for the service desk: a money configuration line, one
 * row per service job with its domain enums, and the counts and amount behind the list's summary
 * tiles. Each is built once from positional values and compared by value.
 */
namespace BranoRel.Application.Features.ServiceDesk;

/// <summary>
/// The three flags are independent booleans, so a line can appear in an estimate, an invoice, both
/// or neither, and is separately marked as discountable or not.
/// </summary>
public sealed record ServiceMoneyConfigLineDto(Guid Id, string ValueKey, string Name, string Hint, bool InEstimate, bool InInvoice, bool Discountable);

/// <summary>One row of the desk list. Read-side only — no tracking, no navigation properties.</summary>
public sealed record ServiceJobListItemDto(
    Guid Id,
    string Number,
    DateOnly JobDate,
    BranoRel.Domain.Entities.Service.ServiceJobKind Kind,
    BranoRel.Domain.Entities.Service.ServiceJobStatus Status,
    string StatusLabel,
    bool IsUrgent,
    string CustomerName,
    string? CustomerPhone,
    string? ItemName,
    string? Brand,
    string? SerialNumber,
    string? AssignedTo,
    DateOnly? PromisedDate,
    bool IsOverdue,
    BranoRel.Domain.Entities.Service.ServiceRepairBy RepairBy,
    string? SentTo,
    bool? UnderWarranty,
    decimal BalanceDue,
    BranoRel.Domain.Entities.Service.ServiceResolution Resolution,
    DateOnly? DeliveredOnDate,
    int DaysOpen);

/// <summary>Footer tiles of the desk list.</summary>
public sealed record ServiceDeskSummaryDto(
    int Open,
    int Received,
    int InRepair,
    int WaitingForParts,
    int SentOut,
    int Ready,
    int Overdue,
    int WarrantyOpen,
    int DeliveredThisMonth,
    decimal DueOnReady);

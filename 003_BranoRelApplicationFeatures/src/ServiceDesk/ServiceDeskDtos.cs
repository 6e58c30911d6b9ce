/*
 * Carries service-desk job data between the application layer and its callers. SaveServiceJobInput
 * is the editable field set that the create and update commands carry and validate.
 * ServiceDeskRules.ToListItem fills ServiceJobListItemDto, one row of a job list with derived
 * values already worked out. ServiceDeskRules.Summary fills ServiceDeskSummaryDto with the
 * dashboard totals.
 */
using BranoRel.Domain.Entities.Service;

namespace BranoRel.Application.Features.ServiceDesk;

public sealed record SaveServiceJobInput(
    string CustomerName, string CustomerPhone, string? Email, string? Address,
    string ItemName, string? Brand, string? Model, string? SerialNumber, string? ImeiNumber,
    ServiceJobKind Kind, int WarrantyMonths, string? BillNumber, string Problem, string? ItemCondition, string? Accessories,
    string? CustomerRemarks, bool IsUrgent, DateOnly JobDate, string? AssignedTo,
    ServiceJobStatus Status, decimal EstimateAmount, decimal AdvanceAmount, DateOnly? PromisedDate, string? InternalNotes);

/// <summary>
/// IsOverdue, AgeDays and BalanceDue are computed against the "today" passed at mapping time, so a
/// kept row goes stale as days pass.
/// </summary>
public sealed record ServiceJobListItemDto(
    long Id, string Number, DateOnly JobDate, ServiceJobKind Kind, ServiceJobStatus Status, string StatusLabel,
    bool IsUrgent, string CustomerName, string CustomerPhone, string ItemName, string? Brand, string? SerialNumber,
    string? AssignedTo, DateOnly? PromisedDate, bool IsOverdue, string? RepairBy, string? SentTo,
    bool UnderWarranty, decimal BalanceDue, ServiceResolution Resolution, DateOnly? DeliveredOnDate, int AgeDays);

/// <summary>
/// Status, overdue and warranty counts cover open jobs only. DeliveredThisMonth counts delivered
/// jobs of any state dated this month, and AwaitingCollectionValue sums the balances of open Ready
/// jobs.
/// </summary>
public sealed record ServiceDeskSummaryDto(
    int Open, int Received, int InRepair, int WaitingParts, int SentOut, int ReadyForCollection,
    int Overdue, int Warranty, int DeliveredThisMonth, decimal AwaitingCollectionValue);

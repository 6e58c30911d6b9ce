using BranoRel.Domain.Entities.Service;

namespace BranoRel.Application.Features.ServiceDesk;

/// <summary>Full job sheet — everything the head office needs to decide and to deliver.</summary>
public sealed record ServiceJobDto(
    Guid Id,
    string Number,
    DateOnly JobDate,
    ServiceJobKind Kind,
    ServiceJobStatus Status,
    string StatusLabel,
    bool IsUrgent,

    // Customer
    Guid? CustomerLedgerId,
    string CustomerName,
    string? CustomerPhone,
    string? CustomerAddress,

    // Item
    Guid? StockItemId,
    string ItemName,
    string? Brand,
    string? Model,
    string? SerialNumber,
    string? Accessories,
    string? ConditionAtIntake,

    // Bill & warranty
    Guid? SalesVoucherId,
    string? BillNumber,
    DateOnly? PurchaseDate,
    int WarrantyMonths,
    DateOnly? WarrantyUntil,
    bool? UnderWarranty,
    string Problem,
    string? Diagnosis,

    // Work
    string? AssignedTo,
    DateOnly? PromisedDate,
    bool IsOverdue,

    // Outside repair
    ServiceRepairBy RepairBy,
    string? SentTo,
    Guid? SentToLedgerId,
    string? ExternalReference,
    DateOnly? SentOnDate,

    // Charges
    decimal EstimateAmount,
    decimal AdvanceAmount,
    decimal FinalCharges,
    decimal PaidOnDelivery,
    decimal BalanceDue,
    string? BillReference,
    ServiceResolution Resolution,

    // Close
    DateOnly? DeliveredOnDate,
    string? DeliveryNote,

    // Navigation
    IReadOnlyList<ServiceJobStatus> NextStatuses,
    IReadOnlyList<ServiceJobEventDto> History,
    IReadOnlyList<ServiceJobListItemDto> EarlierJobs,

    // Accounting
    bool AdvanceInBooks,
    Guid? AdvanceVoucherId,
    string? AdvanceVoucherNumber,
    Guid? BillVoucherId,
    string? BillVoucherNumber,
    decimal ChargesGstPercent,
    Guid? RefundVoucherId,
    string? RefundVoucherNumber,
    decimal RefundAmount,

    string? CustomerMessage);

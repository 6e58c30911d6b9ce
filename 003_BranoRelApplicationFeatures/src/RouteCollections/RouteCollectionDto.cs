/*
 * Declares the data records for route collections: a sheet of customers with pending totals for
 * app display, a request that records customer receipts, and per-bill allocation lines. The
 * records hold data only, and nothing here enforces ranges or nulls.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.RouteCollections;

// ─── SHEET (for mobile/web app display) ────────────────────────────────

public record RouteCollectionSheetDto(
    DateOnly Date,
    Guid? RouteId,
    string? RouteName,
    Guid? LoadSheetId,
    string? LoadSheetNumber,
    string? SalesmanName,
    string? DriverName,
    string? DriverPhone,
    List<RouteCollectionCustomerDto> Customers,
    decimal TotalPending,
    Guid? DefaultCashLedgerId,
    string? DefaultCashLedgerName
);

// ─── COLLECTION ENTRY REQUEST ──────────────────────────────────────────

/// <summary>
/// One customer receipt in a route collection.
/// </summary>
public record RouteCollectionEntryRequest(
    Guid LedgerId,
    decimal Amount,
    List<string> BillReferences,
    string? Note = null
);

/// <summary>
/// Every entry in Entries shares this one collection date and the single required CashLedgerId,
/// while route and load sheet stay optional.
/// </summary>
public record CreateRouteCollectionRequest(
    DateOnly CollectionDate,
    Guid? RouteId,
    Guid? LoadSheetId,
    string? CollectorName,
    string? CollectorPhone,
    Guid CashLedgerId,
    string? Remarks,
    Guid IdempotencyKey,
    List<RouteCollectionEntryRequest> Entries);

/// <summary>
/// Pairs a bill reference with its invoice number and the amount applied to it.
/// </summary>
public record RouteCollectionAllocationDto(
    string BillReference,
    string InvoiceNumber,
    decimal Amount
);

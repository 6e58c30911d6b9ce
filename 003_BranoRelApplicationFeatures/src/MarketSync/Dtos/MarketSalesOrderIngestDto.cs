namespace BranoRel.Application.Features.MarketSync.Dtos;

/// <summary>
/// DTO for ingesting a Sales Order/Quotation from Market Sync.
/// Includes Customer info for on-the-fly registration.
/// </summary>
public record MarketSalesOrderIngestDto(
    string? OrderNumber,
    DateOnly OrderDate,
    DateOnly? DeliveryDueDate,
    
    // Customer Details (for auto-registration)
    string CustomerName,
    string? CustomerPhone,
    string? CustomerEmail,
    string? CustomerGstin,
    string? BillingAddress,
    string? ShippingAddress,
    
    // Sales Person
    string? SalesmanName,
    string? SalesmanEmail,
    
    // Terms
    string? PaymentTerms,
    string? ReferenceNumber,
    string? Narration,
    
    // Amounts
    decimal SubTotal,
    decimal DiscountTotal,
    decimal TaxTotal,
    decimal GrandTotal,
    
    // Items
    List<MarketSalesOrderItemDto> Items,
    
    /// <summary>
    /// Optional: Explicitly link to an existing Customer Ledger (e.g. from Party Sync)
    /// </summary>
    Guid? CustomerLedgerId = null
);

/// <summary>
/// Response DTO for Sales Order ingestion APIs.
/// </summary>
public record MarketSalesOrderIngestResultDto(
    bool Success,
    Guid? VoucherId,
    string? VoucherNumber,
    string? OrderNumber,
    string Message,
    string Status
);

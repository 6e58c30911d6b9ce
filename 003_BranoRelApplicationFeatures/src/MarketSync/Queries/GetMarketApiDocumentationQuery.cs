/*
 * Builds, for one company, a description of the market integration HTTP API, covering every
 * endpoint with its address, direction, authentication header and example payloads. The handler
 * reads the company and its market sync configuration without change tracking, then substitutes
 * placeholder text for whichever of the two is missing. It assembles a fixed list of twelve
 * endpoint entries. Each entry's relative path and absolute URL are built from the same company id
 * and a base URL with its trailing slashes removed. Nothing is written to the database, and the
 * only data read is the company name and the inbound API key.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries;

/// <summary>
/// The company id is put into every endpoint path, and the base URL is used only to form the
/// absolute URLs in the result. The base URL has a default, so a caller that does not know the
/// public host still gets usable documentation.
/// </summary>
public record GetMarketApiDocumentationQuery(Guid CompanyId, string BaseServerUrl = "http://localhost:5080") : IRequest<MarketApiDocumentationDto>, ICompanyScopedRequest;

/// <summary>
/// Handles the query in a single pass: two lookups, then an in-memory build of the result. It holds
/// no state between calls other than the injected context.
/// </summary>
public class GetMarketApiDocumentationQueryHandler : IRequestHandler<GetMarketApiDocumentationQuery, MarketApiDocumentationDto>
{
    /// <summary>
    /// Used here only for the two read-only lookups in Handle.
    /// </summary>
    private readonly IApplicationDbContext _db;

    /// <summary>
    /// Takes the context from whoever constructs the handler. The constructor does no work of its
    /// own.
    /// </summary>
    public GetMarketApiDocumentationQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Only the two database reads are awaited and receive the cancellation token. The rest of the
    /// method builds objects synchronously, so a cancellation after the reads have finished has no
    /// effect.
    /// </summary>
    public async Task<MarketApiDocumentationDto> Handle(GetMarketApiDocumentationQuery request, CancellationToken cancellationToken)
    {
        // A missing company does not throw here. FirstOrDefaultAsync yields null in that case, and
        // the fallback below fills in the name. AsNoTracking suits this path because nothing is
        // saved.
        var company = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);
        // The configuration may be absent, for example for a company that has never set up market
        // sync. The null case is handled in the same way as for the company.
        var syncConfig = await _db.MarketSyncConfigurations.AsNoTracking().FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);

        // The placeholder name lets the documentation render for an unknown company id instead of
        // failing.
        string companyName = company?.Name ?? "Your Company";
        // The result shows the company's real inbound key whenever a configuration row exists.
        // Otherwise it shows a sample value, so the page always has something to copy. Callers
        // that expose this result therefore expose the stored key.
        string apiKey = syncConfig?.InboundApiKey ?? "erp_mkt_live_key_sample";
        // All trailing slashes are removed, so joining with paths that start with "/" never
        // produces a double slash. For example, a base ending in "/" followed by "/api/v1/..."
        // would otherwise give "//api". A base given with no trailing slash is left unchanged.
        string baseUrl = request.BaseServerUrl.TrimEnd('/');

        // Each entry passes, in order: a sequence number from 1 to 12, a title, a direction label,
        // an HTTP verb, the relative path, the same path prefixed with the base URL, an
        // authentication note naming the header, a description, and example text whose "\n"
        // escapes keep the JSON samples multi-line. Entries 3 and 9 share the same path and differ
        // only by verb: POST ingests orders and GET reports their status. Adding an endpoint means
        // keeping the numbering consecutive and building both the path and the URL from the same
        // segment, because nothing here derives one from the other.
        var endpoints = new List<MarketApiEndpointDocDto>
        {
            new MarketApiEndpointDocDto(
                1, "Customer Master (Sundry Debtors)", "ERP ➔ Market", "GET",
                $"/api/v1/companies/{request.CompanyId}/market-connect/customers",
                $"{baseUrl}/api/v1/companies/{request.CompanyId}/market-connect/customers",
                "Header: X-Market-Api-Key",
                "Fetches all Customer master records under Sundry Debtors including GSTIN, Phone, Address, Credit Limits, Balances, and Loyalty Points.",
                "Optional Query Parameters: ?onlyActive=true&limit=100\n\nResponse Example:\n[{\n  \"id\": \"3fa85f64...\",\n  \"name\": \"Acme Traders\",\n  \"groupName\": \"Sundry Debtors\",\n  \"phone\": \"9876543210\",\n  \"gstin\": \"27AAAAA0000A1Z5\",\n  \"creditLimit\": 500000,\n  \"currentBalance\": 42500,\n  \"balanceType\": \"Debit\",\n  \"loyaltyPointsBalance\": 1250\n}]"),

            new MarketApiEndpointDocDto(
                2, "Salesmen & Targets", "Market ➔ ERP", "POST",
                $"/api/v1/companies/{request.CompanyId}/market-connect/salesmen-targets",
                $"{baseUrl}/api/v1/companies/{request.CompanyId}/market-connect/salesmen-targets",
                "Header: X-Market-Api-Key",
                "Pushes sales agents and their monthly revenue/quantity targets into ElraTro target management.",
                "Payload Example:\n{\n  \"salesmen\": [\n    { \"name\": \"Arjun Mehta\", \"email\": \"arjun@market.example\", \"phone\": \"9876543210\", \"role\": \"Sales\" }\n  ],\n  \"targets\": [\n    { \"year\": 2026, \"month\": 9, \"salesmanEmail\": \"arjun@market.example\", \"targetAmount\": 500000, \"targetQuantity\": 250, \"stockGroupName\": \"Packaging Material\" }\n  ]\n}"),

            new MarketApiEndpointDocDto(
                3, "Sales Orders", "Market ➔ ERP", "POST",
                $"/api/v1/companies/{request.CompanyId}/market-connect/sales-orders",
                $"{baseUrl}/api/v1/companies/{request.CompanyId}/market-connect/sales-orders",
                "Header: X-Market-Api-Key",
                "Ingests mobile/field sales orders created in MarketConnect directly into ElraTro as standard Sales Order vouchers. Send customerLedgerId (the id from the customers feed) to book the order on exactly that customer; otherwise the customer is matched by name, then GSTIN. Posting the same orderNumber again returns the order already recorded.",
                "Payload Example:\n{\n  \"orderNumber\": \"MKT-ORD-9021\",\n  \"orderDate\": \"2026-09-14\",\n  \"customerName\": \"Acme Traders\",\n  \"customerPhone\": \"9876543210\",\n  \"customerGstin\": \"27AAAAA0000A1Z5\",\n  \"salesmanName\": \"Arjun Mehta\",\n  \"grandTotal\": 15750.00,\n  \"items\": [\n    {\n      \"itemCode\": \"BOX-500\",\n      \"itemName\": \"Corrugated Box 500ml\",\n      \"quantity\": 100,\n      \"unitPrice\": 150,\n      \"gstRate\": 5,\n      \"taxAmount\": 750,\n      \"totalAmount\": 15750\n    }\n  ]\n}"),

            new MarketApiEndpointDocDto(
                4, "Sales Invoices", "ERP ➔ Market", "GET",
                $"/api/v1/companies/{request.CompanyId}/market-connect/sales-invoices",
                $"{baseUrl}/api/v1/companies/{request.CompanyId}/market-connect/sales-invoices",
                "Header: X-Market-Api-Key",
                "Fetches posted Sales and POS tax invoices with full line items, rates, taxes, IRN, and payment status.",
                "Optional Query Parameters: ?fromDate=2026-09-01&toDate=2026-09-14&limit=50\n\nResponse Example:\n[{\n  \"invoiceNumber\": \"INV-2026-0042\",\n  \"invoiceDate\": \"2026-09-14\",\n  \"partyName\": \"Acme Traders\",\n  \"totalAmount\": 15750.00,\n  \"status\": \"Posted\",\n  \"irn\": \"38294a...\",\n  \"items\": [{ \"itemName\": \"Corrugated Box 500ml\", \"quantity\": 100, \"rate\": 150, \"amount\": 15750 }]\n}]"),

            new MarketApiEndpointDocDto(
                5, "Points & Loyalty Balance", "ERP ➔ Market", "GET",
                $"/api/v1/companies/{request.CompanyId}/market-connect/loyalty-points",
                $"{baseUrl}/api/v1/companies/{request.CompanyId}/market-connect/loyalty-points",
                "Header: X-Market-Api-Key",
                "Provides customer reward points summary balances, earn rates per rupee, and audit transaction logs.",
                "Response Example:\n{\n  \"balances\": [\n    { \"customerName\": \"Acme Traders\", \"balancePoints\": 1250, \"earnRatePerRupee\": 0.01, \"minRedeemPoints\": 100 }\n  ],\n  \"recentTransactions\": [\n    { \"customerName\": \"Acme Traders\", \"transactionType\": \"Earn\", \"points\": 150, \"createdAtUtc\": \"2026-09-14T10:00:00Z\" }\n  ]\n}"),

            new MarketApiEndpointDocDto(
                6, "Item Master (Products & Stock)", "ERP ➔ Market", "GET",
                $"/api/v1/companies/{request.CompanyId}/market-connect/items",
                $"{baseUrl}/api/v1/companies/{request.CompanyId}/market-connect/items",
                "Header: X-Market-Api-Key",
                "Exports all active Stock Items, Groups, Units, HSN Codes, GST rates, Selling Prices, and live stock quantities.",
                "Optional Query Parameters: ?onlyActive=true&limit=200\n\nResponse Example:\n[{\n  \"code\": \"BOX-500\",\n  \"name\": \"Corrugated Box 500ml\",\n  \"groupName\": \"Finished Goods\",\n  \"unitName\": \"Pcs\",\n  \"hsnCode\": \"48191010\",\n  \"gstRate\": 5,\n  \"standardSellingPrice\": 150.00,\n  \"currentStockQuantity\": 4200.00,\n  \"isActive\": true\n}]"),

            new MarketApiEndpointDocDto(
                7, "Price Lists & Slabs", "ERP ➔ Market", "GET",
                $"/api/v1/companies/{request.CompanyId}/market-connect/pricelists",
                $"{baseUrl}/api/v1/companies/{request.CompanyId}/market-connect/pricelists",
                "Header: X-Market-Api-Key",
                "Exports defined Price Lists, quantity tier discount slabs, and assigned customer party lists.",
                "Response Example:\n[{\n  \"name\": \"Wholesale Tier A\",\n  \"applicableFrom\": \"2026-01-01\",\n  \"slabs\": [{ \"itemName\": \"Corrugated Box 500ml\", \"rate\": 142.50, \"fromQuantity\": 100 }],\n  \"assignedCustomerNames\": [\"Acme Traders\", \"Zenith Packaging\"]\n}]"),

            new MarketApiEndpointDocDto(
                8, "Item Dispatch Tracking", "ERP ➔ Market", "GET",
                $"/api/v1/companies/{request.CompanyId}/market-connect/dispatch-tracking",
                $"{baseUrl}/api/v1/companies/{request.CompanyId}/market-connect/dispatch-tracking",
                "Header: X-Market-Api-Key",
                "Provides real-time dispatch details, delivery note challans, vehicle and tracking numbers from ElraTro.",
                "Optional Query Parameters: ?fromDate=2026-09-01&toDate=2026-09-14\n\nResponse Example:\n[{\n  \"date\": \"2026-09-14\",\n  \"itemName\": \"Corrugated Box 500ml\",\n  \"dispatchedQuantity\": 100,\n  \"unitName\": \"Pcs\",\n  \"trackingNumber\": \"DN-2026-0012\",\n  \"status\": \"Posted\"\n}]"),

            new MarketApiEndpointDocDto(
                9, "Sales Order Status", "ERP ➔ Market", "GET",
                $"/api/v1/companies/{request.CompanyId}/market-connect/sales-orders",
                $"{baseUrl}/api/v1/companies/{request.CompanyId}/market-connect/sales-orders",
                "Header: X-Market-Api-Key",
                "Lists Sales Orders with their progress: Pending, Billed (with the invoice number and date) or Cancelled, plus delivery status, vehicle, driver and the load sheet they went out on. Orders booked from the app carry the app's order number as marketOrderNumber.",
                "Optional Query Parameters: ?fromDate=2026-11-01&toDate=2026-11-17&status=pending|billed|cancelled|all&customerLedgerId=...&routeId=...&orderNumber=MKT-ORD-9021&limit=200 (without dates: the last 30 days)\n\nResponse Example:\n[{\n  \"voucherNumber\": \"SO-MKT-0042\",\n  \"marketOrderNumber\": \"MKT-ORD-9021\",\n  \"orderDate\": \"2026-11-16\",\n  \"customerName\": \"Acme Traders\",\n  \"routeName\": \"Route 3 - Market Road\",\n  \"status\": \"Billed\",\n  \"invoiceNumber\": \"INV-2026-0042\",\n  \"deliveryStatus\": \"Dispatched\",\n  \"vehicleNumber\": \"KA01AB1234\",\n  \"loadSheetNumber\": \"LS-00012\",\n  \"totalAmount\": 15000,\n  \"items\": [{ \"itemName\": \"Corrugated Box 500ml\", \"quantity\": 100, \"rate\": 150, \"amount\": 15000 }]\n}]"),

            new MarketApiEndpointDocDto(
                10, "Party Balance & Open Bills", "ERP ➔ Market", "GET",
                $"/api/v1/companies/{request.CompanyId}/market-connect/party-balance",
                $"{baseUrl}/api/v1/companies/{request.CompanyId}/market-connect/party-balance",
                "Header: X-Market-Api-Key",
                "One customer's live balance (same figure as the ERP's ledger), credit limit and available credit, overdue amount, pending orders, last invoice and last receipt, and every open bill with its due date and overdue days. Customers (Sundry Debtors) only.",
                "Query Parameters (one of): ?customerLedgerId=3fa85f64...  or  ?phone=9876543210  or  ?gstin=27AAAAA0000A1Z5\n\nResponse Example:\n{\n  \"name\": \"Acme Traders\",\n  \"balance\": 42500,\n  \"balanceType\": \"Debit\",\n  \"creditLimit\": 100000,\n  \"availableCredit\": 57500,\n  \"overdueAmount\": 12500,\n  \"pendingOrders\": 1,\n  \"lastReceipt\": { \"number\": \"RCPT-0101\", \"date\": \"2026-11-10\", \"amount\": 20000 },\n  \"pendingBills\": [{ \"billReference\": \"INV-2026-0031\", \"dueDate\": \"2026-11-01\", \"pendingAmount\": 12500, \"overdueDays\": 16 }]\n}  (404 when no customer matches)"),

            new MarketApiEndpointDocDto(
                11, "Routes (Beats)", "ERP ➔ Market", "GET",
                $"/api/v1/companies/{request.CompanyId}/market-connect/routes",
                $"{baseUrl}/api/v1/companies/{request.CompanyId}/market-connect/routes",
                "Header: X-Market-Api-Key",
                "The delivery / sales routes from Masters › Add-On Masters › Routes, with visit days, the salesman and the ids of the customers on each route (match them with the customers feed, which also carries routeId / routeName).",
                "Optional Query Parameters: ?onlyActive=true\n\nResponse Example:\n[{\n  \"name\": \"Route 3 - Market Road\",\n  \"visitDays\": \"Mon,Thu\",\n  \"salesmanName\": \"Arjun Mehta\",\n  \"customerLedgerIds\": [\"3fa85f64...\"]\n}]"),

            new MarketApiEndpointDocDto(
                12, "Customer Locations (GPS)", "Market ➔ ERP", "POST",
                $"/api/v1/companies/{request.CompanyId}/market-connect/customer-locations",
                $"{baseUrl}/api/v1/companies/{request.CompanyId}/market-connect/customer-locations",
                "Header: X-Market-Api-Key",
                "Customer locations captured at the shop in the Market Connect app (the phone's present GPS). They show on ElraTro's Dispatch Manager dealer map and Update GPS; the customers feed returns latitude / longitude / gpsAccuracyMetres / gpsUpdatedAtUtc the other way. The newer capture wins; at most 5,000 per call.",
                "Payload Example:\n{\n  \"locations\": [\n    { \"customerId\": \"3fa85f64...\", \"latitude\": 12.971599, \"longitude\": 77.594563, \"accuracyMetres\": 8, \"capturedBy\": \"arjun@market.example\", \"capturedAtUtc\": \"2026-12-04T10:15:00Z\" }\n  ]\n}\n\nResponse: { \"received\": 1, \"updated\": 1, \"skippedOlder\": 0, \"failed\": 0, \"errors\": [] }")
        };

        // The header name is a literal that has to match the "Header: X-Market-Api-Key" text
        // repeated in every endpoint entry. Renaming it means changing all thirteen occurrences
        // together. The company id and base URL returned here are the same values embedded in each
        // endpoint URL.
        return new MarketApiDocumentationDto(
            request.CompanyId,
            companyName,
            baseUrl,
            apiKey,
            "X-Market-Api-Key",
            endpoints
        );
    }
}

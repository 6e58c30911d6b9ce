/*
 * Serves a per-company HTTP API for an external system that pulls master data, invoices, orders,
 * loyalty, route and dispatch records, and pushes salesmen targets, customer locations and sales
 * orders. Every action follows the same order: it calls ValidateApiKeyAsync, returns 401 if that
 * fails, and otherwise packs its route and query values into a query or command object. It sends
 * that object through the inherited Mediator and wraps the result in a 200 response. The
 * controller's only state is the injected database context, which it uses solely to look up the
 * company's stored inbound key.
 */
using System.Security.Cryptography;
using System.Text;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Commands;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Application.Features.MarketSync.Queries;
using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The guid constraint on companyId means a non-GUID segment never matches this route, so no action
/// runs for it.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/market-connect")]
public class MarketConnectController : BaseApiController
{
    /// <summary>
    /// Read only by ValidateApiKeyAsync; all exported and ingested data goes through Mediator
    /// instead.
    /// </summary>
    private readonly IApplicationDbContext _db;

    public MarketConnectController(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns true only when a non-blank key from the request byte-matches the InboundApiKey of
    /// the company's market sync configuration. It returns false without querying the database when
    /// no key is supplied, and returns false when the company has no configuration or an empty
    /// stored key.
    /// </summary>
    private async Task<bool> ValidateApiKeyAsync(Guid companyId, CancellationToken ct)
    {
        // ✅ Accept key from X-Market-Api-Key header OR Authorization: Bearer <key>.
        // Subscriber's HTTP client may use either convention.
        string? providedKey = null;
        // The custom header wins whenever it is present, even if it is empty, in which case
        // Authorization is not consulted and validation fails.
        if (Request.Headers.TryGetValue("X-Market-Api-Key", out var headerVal))
        {
            // StringValues.ToString joins repeated header values with commas, so sending the
            // header twice yields a combined string that will not equal a single stored key.
            providedKey = headerVal.ToString();
        }
        else if (Request.Headers.TryGetValue("Authorization", out var authVal))
        {
            var raw = authVal.ToString();
            // The scheme check ignores case ("bearer " also works); any other scheme, such as
            // Basic, leaves providedKey null and the request is rejected.
            if (raw.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // Slices off the seven-character prefix and trims, e.g. "Bearer  abc123 " becomes
                // "abc123".
                providedKey = raw["Bearer ".Length..].Trim();
            }
        }

        // Checked before the database call so keyless requests cost no query.
        if (string.IsNullOrWhiteSpace(providedKey))
            return false;

        // Read-only lookup without change tracking; if several configurations exist for the
        // company, the first returned is used.
        var config = await _db.MarketSyncConfigurations
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.CompanyId == companyId, ct);

        if (config == null)
            return false;

        // A company with a configuration but no stored key rejects every caller, since there is
        // nothing to compare against.
        if (string.IsNullOrEmpty(config.InboundApiKey))
            return false;

        // Constant-time comparison to prevent timing attacks
        var serverKeyBytes = Encoding.UTF8.GetBytes(config.InboundApiKey);
        // Only the provided key is trimmed; the stored key is encoded exactly as saved, so both
        // must agree byte for byte after UTF-8 encoding.
        var providedKeyBytes = Encoding.UTF8.GetBytes(providedKey.Trim());

        // FixedTimeEquals returns false when the two arrays differ in length and otherwise
        // compares every byte before answering.
        return CryptographicOperations.FixedTimeEquals(serverKeyBytes, providedKeyBytes);
    }

    /// <summary>
    /// Ping endpoint to test if the API key is valid and the service is reachable.
    /// </summary>
    [HttpGet("ping")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> Ping(Guid companyId, CancellationToken ct)
    {
        // Ping does only the key check and sends nothing through Mediator, so a 200 here confirms
        // reachability and a valid key but not that any data query works.
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }

        return Ok(new { 
            status = "connected", 
            engine = "ElraTro",
            serverTimeUtc = DateTime.UtcNow,
            companyId
        });
    }

    /// <summary>
    /// Export ledgers suitable for Customers + Vendors.
    /// </summary>
    [HttpGet("customers")]
    [ProducesResponseType(typeof(List<MarketCustomerDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<MarketCustomerDto>>> GetCustomers(
        Guid companyId,
        [FromQuery] bool onlyActive = true,
        [FromQuery] int? limit = null,
        CancellationToken ct = default)
    {
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }

        // onlyActive defaults to true and limit to null; both are passed through unchanged,
        // leaving any cap to the query handler.
        var result = await Mediator.Send(new ExportMarketCustomersQuery(companyId, onlyActive, limit), ct);
        return Ok(result);
    }

    /// <summary>
    /// Bulk ingest salesmen targets from the Subscriber System.
    /// </summary>
    [HttpPost("salesmen-targets")]
    [ProducesResponseType(typeof(MarketSyncExecutionResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MarketSyncExecutionResultDto>> IngestSalesmenTargets(
        Guid companyId,
        [FromBody] MarketSalesmenTargetIngestDto dto,
        CancellationToken ct)
    {
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }

        // The bound body and the route companyId travel together in the command, so the company is
        // taken from the URL the key was validated against.
        var result = await Mediator.Send(new IngestMarketSalesmenTargetsCommand(companyId, dto), ct);
        return Ok(result);
    }

    /// <summary>
    /// Ingest customer locations from the Subscriber System.
    /// </summary>
    [HttpPost("customer-locations")]
    [ProducesResponseType(typeof(MarketCustomerLocationIngestResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MarketCustomerLocationIngestResultDto>> IngestCustomerLocations(
        Guid companyId,
        [FromBody] MarketCustomerLocationIngestDto dto,
        CancellationToken ct)
    {
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }

        // Same pattern as the targets ingest: the key is checked for the URL's company before the
        // command carrying the posted locations is sent.
        var result = await Mediator.Send(new IngestMarketCustomerLocationsCommand(companyId, dto), ct);
        return Ok(result);
    }

    /// <summary>
    /// Ingest a finalized sales order/invoice from the Subscriber System.
    /// </summary>
    [HttpPost("sales-orders")]
    [ProducesResponseType(typeof(MarketSalesOrderIngestResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MarketSalesOrderIngestResultDto>> IngestSalesOrder(
        Guid companyId,
        [FromBody] MarketSalesOrderIngestDto dto,
        CancellationToken ct)
    {
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }

        // A single order per request; the handler's result DTO is returned as-is with 200.
        var result = await Mediator.Send(new IngestMarketSalesOrderCommand(companyId, dto), ct);
        return Ok(result);
    }

    /// <summary>
    /// Export sales invoices within a date range for the Subscriber System to pull.
    /// </summary>
    [HttpGet("sales-invoices")]
    [ProducesResponseType(typeof(List<MarketSalesInvoiceDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<MarketSalesInvoiceDto>>> GetSalesInvoices(
        Guid companyId,
        [FromQuery] DateOnly? fromDate = null,
        [FromQuery] DateOnly? toDate = null,
        [FromQuery] int? limit = 100,
        CancellationToken ct = default)
    {
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }

        // A missing date bound is passed as null, and limit defaults to 100 when the caller omits
        // it.
        var result = await Mediator.Send(new ExportMarketSalesInvoicesQuery(companyId, fromDate, toDate, limit), ct);
        return Ok(result);
    }

    /// <summary>
    /// Export loyalty point transactions for the Subscriber System.
    /// </summary>
    [HttpGet("loyalty-points")]
    [ProducesResponseType(typeof(MarketLoyaltyFeedDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MarketLoyaltyFeedDto>> GetLoyaltyPoints(
        Guid companyId,
        [FromQuery] Guid? customerLedgerId = null,
        [FromQuery] int? limit = 50,
        CancellationToken ct = default)
    {
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }

        // Without customerLedgerId the query is company-wide; limit defaults to 50.
        var result = await Mediator.Send(new ExportMarketLoyaltyPointsQuery(companyId, customerLedgerId, limit), ct);
        return Ok(result);
    }

    /// <summary>
    /// Export stock items for the Subscriber System to sync.
    /// </summary>
    [HttpGet("items")]
    [ProducesResponseType(typeof(List<MarketStockItemDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<MarketStockItemDto>>> GetItems(
        Guid companyId,
        [FromQuery] bool onlyActive = true,
        [FromQuery] Guid? stockGroupId = null,
        [FromQuery] int? limit = null,
        CancellationToken ct = default)
    {
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }

        // stockGroupId is optional and null means no group filter is passed; limit has no default
        // here, unlike the invoice and order exports.
        var result = await Mediator.Send(new ExportMarketItemsQuery(companyId, onlyActive, stockGroupId, limit), ct);
        return Ok(result);
    }

    /// <summary>
    /// Export price lists.
    /// </summary>
    [HttpGet("pricelists")]
    [ProducesResponseType(typeof(List<MarketPriceListDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<MarketPriceListDto>>> GetPriceLists(
        Guid companyId,
        [FromQuery] bool onlyActive = true,
        CancellationToken ct = default)
    {
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }

        // Only the active flag narrows this export; no limit parameter exists.
        var result = await Mediator.Send(new ExportMarketPriceListsQuery(companyId, onlyActive), ct);
        return Ok(result);
    }

    /// <summary>
    /// Export sales orders for the Subscriber System.
    /// </summary>
    [HttpGet("sales-orders")]
    [ProducesResponseType(typeof(List<MarketSalesOrderDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<MarketSalesOrderDto>>> GetSalesOrders(
        Guid companyId,
        [FromQuery] DateOnly? fromDate = null,
        [FromQuery] DateOnly? toDate = null,
        [FromQuery] string? status = null,
        [FromQuery] Guid? customerLedgerId = null,
        [FromQuery] Guid? routeId = null,
        [FromQuery] string? orderNumber = null,
        [FromQuery] int? limit = 200,
        CancellationToken ct = default)
    {
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }

        // All seven filters are positional, so their order must match the query's constructor;
        // limit defaults to 200 when omitted.
        var result = await Mediator.Send(new ExportMarketSalesOrdersQuery(
            companyId, fromDate, toDate, status, customerLedgerId, routeId, orderNumber, limit), ct);
        return Ok(result);
    }

    /// <summary>
    /// Party balance summary.
    /// Resolve by customerLedgerId, phone or gstin.
    /// </summary>
    [HttpGet("party-balance")]
    [ProducesResponseType(typeof(MarketPartyBalanceDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<MarketPartyBalanceDto>> GetPartyBalance(
        Guid companyId,
        [FromQuery] Guid? customerLedgerId = null,
        [FromQuery] string? phone = null,
        [FromQuery] string? gstin = null,
        CancellationToken ct = default)
    {
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }
        // At least one identifier is required; blank or whitespace-only phone and gstin count as
        // absent, so phone=" " with no other value gets a 400 without any query being sent.
        if (customerLedgerId is null && string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(gstin))
        {
            return BadRequest(new { message = "Send customerLedgerId, phone or gstin." });
        }

        var dto = await Mediator.Send(new GetMarketPartyBalanceQuery(companyId, customerLedgerId, phone, gstin), ct);
        // A null result from the handler becomes 404 rather than an empty 200.
        return dto is null ? NotFound(new { message = "No customer matches." }) : Ok(dto);
    }

    /// <summary>
    /// Route master export.
    /// </summary>
    [HttpGet("routes")]
    [ProducesResponseType(typeof(List<MarketRouteDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<MarketRouteDto>>> GetRoutes(
        Guid companyId,
        [FromQuery] bool onlyActive = true,
        CancellationToken ct = default)
    {
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }

        // Same shape as the price list export: an active-only flag, defaulting to true, and no
        // limit.
        var result = await Mediator.Send(new ExportMarketRoutesQuery(companyId, onlyActive), ct);
        return Ok(result);
    }

    /// <summary>
    /// Dispatch tracking export within a date range.
    /// </summary>
    [HttpGet("dispatch-tracking")]
    [ProducesResponseType(typeof(List<MarketDispatchTrackDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<MarketDispatchTrackDto>>> GetDispatchTracking(
        Guid companyId,
        [FromQuery] DateOnly? fromDate = null,
        [FromQuery] DateOnly? toDate = null,
        [FromQuery] int? limit = 100,
        CancellationToken ct = default)
    {
        var isValid = await ValidateApiKeyAsync(companyId, ct);
        if (!isValid)
        {
            return Unauthorized(new { message = "Invalid or missing X-Market-Api-Key header." });
        }

        // Date bounds are optional and limit defaults to 100, matching the invoice export.
        var result = await Mediator.Send(new ExportMarketDispatchTrackingQuery(
            companyId, fromDate, toDate, limit), ct);
        return Ok(result);
    }
}

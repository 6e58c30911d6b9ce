using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.MarketSync.Commands;

/// <summary>
/// One GPS reading the Salesman app captured (when a visit was logged) and
/// the sync pipeline forwarded here. Every field maps 1:1 onto Treasury's
/// Customer coordinate columns, so the ingest is a straight attribute copy.
/// </summary>
public record MarketCustomerLocationDto(
    Guid CustomerId,
    decimal Latitude,
    decimal Longitude,
    int? AccuracyMetres = null,
    string? CapturedBy = null,
    DateTimeOffset? CapturedAtUtc = null);

/// <summary>Body for the batch geolocation-ingest endpoint.</summary>
public record MarketCustomerLocationIngestDto(List<MarketCustomerLocationDto> Locations);

/// <summary>
/// What the ingest reports back to the syncing Salesman. The conflict counts
/// are what close the loop: the Salesman sees that a reading it pushed never
/// landed, instead of assuming it did.
/// </summary>
public record MarketCustomerLocationIngestResultDto(
    int Received,
    int Updated,
    int SkippedOlder,
    int Failed,
    List<string> Errors);

/// <summary>
/// Ingests GPS readings captured in the field by Salesman apps. This closes
/// the inbound leg of Treasury's location sync: the outbound compare reports
/// a customer's location mismatch, so the device has to be able to PUSH when
/// its own reading turns out to be the good one — that is how app-first
/// Salesman traffic stops carrying the stale-GPS flags.
/// </summary>
public record IngestMarketCustomerLocationsCommand(
    Guid CompanyId,
    MarketCustomerLocationIngestDto Ingest) : IRequest<MarketCustomerLocationIngestResultDto>, ICompanyScopedRequest;

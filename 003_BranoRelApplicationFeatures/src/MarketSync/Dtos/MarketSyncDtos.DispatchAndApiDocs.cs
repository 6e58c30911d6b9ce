/*
 * Positional records carrying data: one row per tracked stock dispatch, and a per-company API
 * documentation record that nests its endpoint descriptions.
 */
namespace BranoRel.Application.Features.MarketSync.Dtos;

/// <summary>
/// DispatchedQuantity is always set, while PendingQuantity and the item fields may be null.
/// </summary>
public record MarketDispatchTrackDto(
    Guid Id,
    DateOnly Date,
    Guid? StockItemId,
    string? ItemName,
    string? ItemCode,
    string? GroupName,
    string? BatchNumber,
    decimal DispatchedQuantity,
    decimal? PendingQuantity,
    string? UnitName,
    string? TransporterName,
    string? VehicleNumber,
    string? TrackingNumber,
    string? Status,
    string? Remarks);

public record MarketApiEndpointDocDto(
    int StepNumber,
    string ModuleName,
    string Direction,
    string HttpMethod,
    string RelativeUrl,
    string FullUrl,
    string AuthRequirement,
    string Description,
    string SamplePayloadOrParameters);

/// <summary>
/// Endpoints is a List, so its contents can change after construction.
/// </summary>
public record MarketApiDocumentationDto(
    Guid CompanyId,
    string CompanyName,
    string BaseUrl,
    string InboundApiKey,
    string RequiredHeader,
    List<MarketApiEndpointDocDto> Endpoints);

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using MediatR;

namespace BranoRel.Application.Features.SupplierSchemes;

/// <summary>
/// Dashboard read model: per scheme, window result vs slab targets.
/// </summary>
public sealed record SupplierSchemeProgressDto(
    Guid SchemeId,
    string Name,
    Guid SupplierLedgerId,
    string SupplierName,
    string Brand,
    SchemePeriod Period,
    SchemeBasis Basis,
    string ItemGroupName,
    DateOnly ValidFrom,
    DateOnly ValidTo,
    IReadOnlyList<SchemeSlab> Slabs,
    IReadOnlyList<SchemeWindowDto> Windows,
    SchemeWindowDto? Current,
    string Notes);

/// <summary>
/// Result envelope for GetSupplierSchemesProgressQuery. AsOfDate is the date the windows were
/// evaluated against, returned so the caller sees which day Current reflects even when the query
/// left AsOfDate null.
/// </summary>
public sealed record SupplierSchemesProgressDto(
    DateOnly AsOfDate,
    IReadOnlyList<SupplierSchemeProgressDto> Schemes);

/// <summary>
/// Distributor dashboard: active supplier target schemes with progress
/// across every window, so the owner sees where each season stands.
/// </summary>
public sealed record GetSupplierSchemesProgressQuery(
    Guid CompanyId,
    DateOnly? AsOfDate = null,
    bool IncludeInactive = false) : IRequest<SupplierSchemesProgressDto>, ICompanyScopedRequest;

using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.Inventory;

namespace BranoRel.Application.Features.SupplierSchemes;

/// <summary>
/// ONE slab of one supplier scheme.
/// </summary>
public sealed record SchemeSlab(
    decimal Target,          // Volume OR Value, whichever the scheme says
    string RewardKind,
    decimal RewardValue,
    string RewardNote);

/// <summary>
/// ONE supplier scheme as returned to the page.
///
/// Carries the supplier as its ledger id and its name. The name is for reading.
/// </summary>
public sealed record SupplierSchemeDto(
    Guid Id,
    string Name,
    Guid SupplierLedgerId,
    string SupplierName,
    string Brand,
    SchemePeriod Period,
    SchemeBasis Basis,
    Guid? ItemGroupId,
    string ItemGroupName,   // what the group is called, for reading
    DateOnly ValidFrom,
    DateOnly ValidTo,
    IReadOnlyList<SchemeSlab> Slabs,
    string Notes,
    bool IsActive);

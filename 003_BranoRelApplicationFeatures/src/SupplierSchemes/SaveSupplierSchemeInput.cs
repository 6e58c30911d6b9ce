using BranoRel.Domain.Entities.Inventory;

namespace BranoRel.Application.Features.SupplierSchemes;

/// <summary>Values as the user entered them.</summary>
public sealed record SaveSupplierSchemeInput(
    string Name,
    Guid SupplierLedgerId,
    string? Brand,
    SchemePeriod Period,
    SchemeBasis Basis,
    Guid? ItemGroupId,
    DateOnly ValidFrom,
    DateOnly ValidTo,
    List<SchemeSlab> Slabs,
    string? Notes,
    bool IsActive = true);

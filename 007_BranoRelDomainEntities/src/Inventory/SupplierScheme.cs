using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// A volume/value discount slab tied to a supplier ("Buy above ₹2L this month, get 1.5%").
/// It's a business agreement, not accounting, and doesn't interact with the ledger.
/// </summary>
public class SupplierScheme : BaseAuditableEntity, ICompanyScoped
{
    public const int MaxNameLength = 100;
    public const int MaxNotesLength = 500;

    public Guid CompanyId { get; private set; }
    public Guid SupplierLedgerId { get; private set; }
    public string Name { get; private set; } = string.Empty;

    /// <summary>The brand the agreement covers, when it's per-brand rather than per-supplier.</summary>
    public string? Brand { get; private set; }

    /// <summary>Restricts the agreement to one group of items; null covers all items.</summary>
    public Guid? ItemGroupId { get; private set; }
    public SchemePeriod Period { get; private set; } = SchemePeriod.Monthly;
    public SchemeBasis Basis { get; private set; } = SchemeBasis.PurchaseValue;
    public DateOnly ValidFrom { get; private set; }
    public DateOnly ValidTo { get; private set; }

    /// <summary>The slabs, as the JSON the client saved — the entity never pokes inside it.</summary>
    public string SlabsJson { get; private set; } = "[]";
    public string? Notes { get; private set; }

    /// <summary>On by default.</summary>
    public bool IsActive { get; private set; } = true;

    private SupplierScheme() { }   // EF Core

    public SupplierScheme(
        Guid companyId,
        string name,
        Guid supplierLedgerId,
        SchemePeriod period,
        SchemeBasis basis,
        DateOnly validFrom,
        DateOnly validTo,
        string slabsJson)
    {
        // CompanyId is set only here; Update never changes it.
        CompanyId = Guard.AgainstEmpty(companyId);
        // Brand, item group and notes start empty and the scheme starts active, all through the
        // same validation as later edits.
        Update(name, supplierLedgerId, null, period, basis, null, validFrom, validTo, slabsJson, null, true);
    }

    /// <summary>
    /// One write path for create and edit alike, so the invariants can't drift between
    /// two hand-maintained copies of the same list of setters.
    /// </summary>
    public void Update(
        string name,
        Guid supplierLedgerId,
        string? brand,
        SchemePeriod period,
        SchemeBasis basis,
        Guid? itemGroupId,
        DateOnly validFrom,
        DateOnly validTo,
        string slabsJson,
        string? notes,
        bool isActive)
    {
        var trimmedName = (name ?? string.Empty).Trim();
        if (trimmedName.Length == 0)
            throw new ArgumentException("Give the tie-up a name.", nameof(name));
        // Equal dates are allowed, giving a single-day scheme.
        if (validTo < validFrom)
            throw new ArgumentException("The scheme ends before it starts.", nameof(validTo));

        // Names are trimmed then truncated, not rejected, e.g. 120 characters keep the first 100.
        Name = trimmedName.Length > MaxNameLength ? trimmedName[..MaxNameLength] : trimmedName;
        SupplierLedgerId = Guard.AgainstEmpty(supplierLedgerId);
        Brand = string.IsNullOrWhiteSpace(brand) ? null : brand.Trim()[..Math.Min(brand.Trim().Length, MaxNameLength)];
        // An undefined enum value silently falls back to the default instead of throwing.
        Period = Enum.IsDefined(period) ? period : SchemePeriod.Monthly;
        Basis = Enum.IsDefined(basis) ? basis : SchemeBasis.PurchaseValue;
        // Guid.Empty is treated the same as null, meaning the scheme covers all items.
        ItemGroupId = itemGroupId == Guid.Empty ? null : itemGroupId;
        ValidFrom = validFrom;
        ValidTo = validTo;
        // A blank slab list is stored as "[]"; otherwise the text is kept untrimmed and unparsed.
        SlabsJson = string.IsNullOrWhiteSpace(slabsJson) ? "[]" : slabsJson;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()[..Math.Min(notes.Trim().Length, MaxNotesLength)];
        IsActive = isActive;
    }
}

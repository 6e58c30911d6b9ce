using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// A category within the inventory hierarchy, optionally nested under a parent category.
/// </summary>
public class StockCategory : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Code { get; private set; }
    public Guid? ParentCategoryId { get; private set; }
    public StockCategory? ParentCategory { get; private set; }
    public string? ProductType { get; private set; } // e.g. "makeover", "salon Products". Can be null.

    public IReadOnlyCollection<StockCategory> Children => _children.AsReadOnly();
    public bool IsActive { get; private set; } = true;

    private readonly List<StockCategory> _children = new();

    private StockCategory() { }

    public StockCategory(
        Guid companyId, 
        string name, 
        string? code = null, 
        Guid? parentCategoryId = null,
        string? productType = null)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        SetCode(code);
        ParentCategoryId = parentCategoryId;
        ProductType = productType;
    }

    public void Rename(string name) => Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));

    public void SetCode(string? code)
    {
        var trimmed = code?.Trim();
        // Trimmed and cut to 50 characters; a blank code is stored as null.
        Code = string.IsNullOrEmpty(trimmed) ? null : trimmed.Length > 50 ? trimmed[..50] : trimmed;
    }

    public void SetProductType(string? productType)
    {
        // Stored as given, with no trimming and no conversion of blanks to null, unlike SetCode.
        ProductType = productType;
    }

    /// <summary>
    /// Moves this category under a different parent.
    /// </summary>
    public void MoveUnder(Guid? newParentCategoryId)
    {
        // Only stops a category from being its own direct parent. Deeper cycles, such as moving it
        // under one of its own descendants, are not caught here.
        if (newParentCategoryId == Id)
            throw new InvalidOperationException("A stock category cannot be its own parent.");
        ParentCategoryId = newParentCategoryId;
    }

    /// <summary>Soft-disables the category — its items remain intact.</summary>
    public void Deactivate() => IsActive = false;

    /// <summary>Re-enables a previously <see cref="Deactivate">disabled</see> category.</summary>
    public void Activate() => IsActive = true;
}

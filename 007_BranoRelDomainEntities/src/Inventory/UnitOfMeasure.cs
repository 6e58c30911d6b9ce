using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// A unit of measure (Inventory &gt; Units). Mirrors a <c>BASEUNITS</c> (or a distinct
/// secondary unit reached via <c>ADDITIONALUNITS</c>) from the Tally export; a flat list
/// with no parent/child tree, unlike <see cref="StockItemGroup"/>.
///
/// <para>
/// Stores its own <see cref="Symbol"/>, <see cref="Name"/> and <see cref="DecimalPlaces"/>.
/// </para>
/// </summary>
public class UnitOfMeasure : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string Symbol { get; private set; }
    public string Name { get; private set; }
    public int DecimalPlaces { get; private set; }

    /// <summary>On by default.</summary>
    public bool IsActive { get; private set; } = true;

    private UnitOfMeasure() { }   // EF Core

    /// <summary>
    /// Decimal places are not range-checked, so any int, including a negative one, is stored.
    /// </summary>
    public UnitOfMeasure(Guid companyId, string symbol, string name, int decimalPlaces = 0)
    {
        CompanyId = Guard.AgainstEmpty(companyId);
        Symbol = Guard.AgainstNullOrWhiteSpace(symbol);
        Name = Guard.AgainstNullOrWhiteSpace(name);
        DecimalPlaces = decimalPlaces;
    }

    /// <summary>
    /// Symbol, name and decimal places are replaced together; either string guard throwing after
    /// the first write leaves the symbol already changed.
    /// </summary>
    public void Rename(string symbol, string name, int decimalPlaces)
    {
        Symbol = Guard.AgainstNullOrWhiteSpace(symbol);
        Name = Guard.AgainstNullOrWhiteSpace(name);
        DecimalPlaces = decimalPlaces;
    }

    /// <summary>Deactivates this unit.</summary>
    public void Deactivate() => IsActive = false;

    /// <summary>Reactivates this unit.</summary>
    public void Activate() => IsActive = true;
}

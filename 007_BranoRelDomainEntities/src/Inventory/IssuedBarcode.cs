using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// A record of a code the store has generated (or been handed, for a manual code) to a
/// specific item — so a stale barcode (one issued under an earlier algorithm) can be
/// identified and resolved against the item it was printed on.
/// </summary>
public class IssuedBarcode : BaseEntity, ICompanyScoped
{
    public const int CodeMax = 50;

    public Guid CompanyId { get; private set; }
    public string Code { get; private set; } = null!;

    /// <summary>Null until the code is bound to an item — <see cref="AssignTo"/> fills it in.</summary>
    public Guid? StockItemId { get; private set; }

    /// <summary>Which sequence scope the auto-generated code fell under, for tracing which
    /// counter it came from — null for a manually-entered code.</summary>
    public string? ScopeKey { get; private set; }

    /// <summary>When this code was issued.</summary>
    public DateTimeOffset IssuedAtUtc { get; private set; }

    private IssuedBarcode() { /* EF */ }

    /// <summary>
    /// The code starts out unbound. StockItemId stays null until AssignTo is called.
    /// </summary>
    public IssuedBarcode(Guid companyId, string code, string? scopeKey, DateTimeOffset issuedAtUtc)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Code = Guard.AgainstNullOrWhiteSpace(code, nameof(code));
        ScopeKey = scopeKey;
        IssuedAtUtc = issuedAtUtc;
    }

    /// <summary>Binds this reservation to <paramref name="stockItemId"/> — a no-op rebinding
    /// to the same item, but guards against one reserved row being handed to two different
    /// items.</summary>
    public void AssignTo(Guid stockItemId)
    {
        // Binding again to the same item is allowed and changes nothing. Once bound, the code can
        // never be unbound or moved to another item.
        if (StockItemId is { } existing && existing != stockItemId)
            throw new InvalidOperationException($"Barcode '{Code}' was already issued to another item.");
        StockItemId = stockItemId;
    }
}

using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// One row per generation scope
/// — last value handed out for it.
/// </summary>
public class BarcodeSequence : BaseEntity, ICompanyScoped
{
    public const int ScopeKeyMax = 100;

    public Guid CompanyId { get; private set; }

    /// <summary>
    /// Identifies the scope this counter belongs to.
    /// </summary>
    public string ScopeKey { get; private set; } = null!;

    public long LastValue { get; private set; }

    private BarcodeSequence() { /* EF */ }

    /// <summary>
    /// A non-zero lastValue lets a scope's counter be seeded; the next value issued is lastValue +
    /// 1.
    /// </summary>
    public BarcodeSequence(Guid companyId, string scopeKey, long lastValue = 0)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        ScopeKey = Guard.AgainstNullOrWhiteSpace(scopeKey, nameof(scopeKey));
        LastValue = lastValue;
    }

    /// <summary>
    /// The counter is incremented in memory, so two callers working from the same loaded row both
    /// get the same value. Uniqueness depends on how the row is saved.
    /// </summary>
    public long Next()
    {
        LastValue++;
        return LastValue;
    }
}

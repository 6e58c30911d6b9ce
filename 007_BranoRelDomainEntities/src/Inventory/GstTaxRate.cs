using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// A GST rate an item can be taxed at — a small lookup table, so a new slab is added from
/// here rather than needing fresh app source. Deactivating one rather than deleting it keeps
/// anything already referencing it resolvable.
/// </summary>
public class GstTaxRate : BaseAuditableEntity, ICompanyScoped
{
    public const int MaxDescriptionLength = 100;

    public Guid CompanyId { get; private set; }

    /// <summary>The rate as a whole percentage — 18.00 meaning 18%, not the fraction 0.18.</summary>
    public decimal RatePercent { get; private set; }

    public string? Description { get; private set; }
    public bool IsActive { get; private set; } = true;

    private GstTaxRate() { /* EF */ }

    public GstTaxRate(Guid companyId, decimal ratePercent, string? description)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Set(ratePercent, description, isActive: true);
    }

    public void Set(decimal ratePercent, string? description, bool isActive)
    {
        // Both 0 and 100 are accepted. Values outside that range throw before anything is changed.
        if (ratePercent is < 0m or > 100m)
            throw new ArgumentOutOfRangeException(nameof(ratePercent), "A GST rate is between 0 and 100%.");
        // Rounded to two places using decimal's default banker's rounding, so 12.345 becomes
        // 12.34.
        RatePercent = decimal.Round(ratePercent, 2);
        Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        IsActive = isActive;
    }
}

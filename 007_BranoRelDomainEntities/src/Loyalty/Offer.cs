/*
 * Models a company's promotional offer and answers two questions about it: whether it applies on a
 * given day to a given subtotal, and how much it takes off that subtotal. The constructor and
 * Update apply the same rules to their inputs. ComputeDiscount does not consult dates, activity or
 * the threshold, so a caller that wants those rules must check IsApplicableOn first.
 */
namespace BranoRel.Domain.Entities.Loyalty;

/// <summary>Promotional offer (global). Not linked to stock items or price lists.</summary>
public class Offer : Common.BaseAuditableEntity, Common.ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string Title { get; private set; } = null!;
    public string? Description { get; private set; }
    public OfferDiscountType DiscountType { get; private set; }
    public decimal DiscountValue { get; private set; }
    /// <summary>
    /// Optional subtotal threshold: when set, IsApplicableOn refuses any subtotal strictly below
    /// it, and null means no threshold.
    /// </summary>
    public decimal? MiselvaVanmount { get; private set; }
    /// <summary>
    /// Both bounds are inclusive days, and either may be null to leave that end open.
    /// </summary>
    public DateOnly? ValidFrom { get; private set; }
    public DateOnly? ValidTo { get; private set; }
    public bool IsActive { get; private set; } = true;

    private Offer() { }

    public Offer(
        Guid companyId,
        string title,
        string? description,
        OfferDiscountType discountType,
        decimal discountValue,
        decimal? miselvaVanmount,
        DateOnly? validFrom,
        DateOnly? validTo,
        bool isActive)
    {
        CompanyId = Shared.Guards.Guard.AgainstEmpty(companyId, nameof(companyId));
        Title = Shared.Guards.Guard.AgainstNullOrWhiteSpace(title, nameof(title));
        Description = description;
        DiscountType = discountType;
        // Negative values are stored as 0 rather than rejected; there is no upper limit here
        // because ComputeDiscount caps the result.
        DiscountValue = discountValue < 0 ? 0 : discountValue;
        MiselvaVanmount = miselvaVanmount;
        ValidFrom = validFrom;
        ValidTo = validTo;
        IsActive = isActive;
    }

    /// <summary>
    /// Overwrites every editable field in one call; CompanyId is fixed after construction.
    /// </summary>
    public void Update(
        string title,
        string? description,
        OfferDiscountType discountType,
        decimal discountValue,
        decimal? miselvaVanmount,
        DateOnly? validFrom,
        DateOnly? validTo,
        bool isActive)
    {
        Title = Shared.Guards.Guard.AgainstNullOrWhiteSpace(title, nameof(title));
        Description = description;
        DiscountType = discountType;
        DiscountValue = discountValue < 0 ? 0 : discountValue;
        MiselvaVanmount = miselvaVanmount;
        ValidFrom = validFrom;
        ValidTo = validTo;
        IsActive = isActive;
    }

    /// <summary>Whether the offer is active for the given calendar date and order subtotal.</summary>
    public bool IsApplicableOn(DateOnly today, decimal orderSubtotal)
    {
        if (!IsActive)
            return false;
        if (ValidFrom.HasValue && today < ValidFrom.Value)
            return false;
        if (ValidTo.HasValue && today > ValidTo.Value)
            return false;
        if (MiselvaVanmount.HasValue && orderSubtotal < MiselvaVanmount.Value)
            return false;
        return true;
    }

    /// <summary>Discount amount on the given subtotal; capped at subtotal.</summary>
    public decimal ComputeDiscount(decimal orderSubtotal)
    {
        // Percentage reads DiscountValue as a percent and any other type reads it as an amount: 15
        // percent of 200 gives 30, while a fixed 250 on a subtotal of 200 gives 250, which the
        // next line cuts to 200.
        var d = DiscountType == OfferDiscountType.Percentage
            ? orderSubtotal * DiscountValue / 100m
            : DiscountValue;
        return Math.Min(Math.Max(d, 0m), orderSubtotal);
    }
}

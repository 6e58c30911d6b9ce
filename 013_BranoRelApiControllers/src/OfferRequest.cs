using BranoRel.Domain.Entities.Loyalty;

namespace BranoRel.Api.Controllers;

// ─── REQUEST RECORDS ────────────────────────────────────────────────

public record OfferRequest(
    string Title,
    string Description,
    OfferDiscountType DiscountType,
    decimal DiscountValue,
    decimal? MiselvaVanmount,
    DateOnly? ValidFrom,
    DateOnly? ValidTo,
    bool IsActive);

/*
 * Record carrying an offer's company, title, discount type and value, optional date range and
 * active flag.
 */
namespace BranoRel.Application.Features.Loyalty.Dtos;

using BranoRel.Domain.Entities.Loyalty;

public record OfferDto(
    Guid Id,
    Guid CompanyId,
    string Title,
    string? Description,
    OfferDiscountType DiscountType,
    decimal DiscountValue,
    decimal? MiselvaVanmount,
    DateOnly? ValidFrom,
    DateOnly? ValidTo,
    bool IsActive);

/*
 * Offer record like OfferDto but without the CompanyId, ValidFrom and IsActive fields.
 */
namespace BranoRel.Application.Features.Loyalty.Dtos;

using BranoRel.Domain.Entities.Loyalty;

public record PartyOfferDto(
    Guid Id,
    string Title,
    string? Description,
    OfferDiscountType DiscountType,
    decimal DiscountValue,
    decimal? MiselvaVanmount,
    DateOnly? ValidTo);

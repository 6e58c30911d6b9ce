/*
 * Defines the request to save a price-list matrix for a company, with an optional existing price
 * list id, answered with a PriceListDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PriceLists.Dtos;
using BranoRel.Domain.Entities.Inventory;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PriceLists.Commands;

public record SavePriceListMatrixCommand(
    Guid CompanyId,
    Guid? PriceListId,
    SavePriceListMatrixRequest Request
) : IRequest<PriceListDto>, ICompanyScopedRequest;

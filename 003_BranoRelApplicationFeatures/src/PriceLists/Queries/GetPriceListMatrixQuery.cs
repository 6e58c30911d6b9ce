/*
 * MediatR request for a company's price-list matrix; PriceListId is optional and defaults to null
 * when omitted.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PriceLists.Dtos;
using MediatR;
using System;

namespace BranoRel.Application.Features.PriceLists.Queries;

public record GetPriceListMatrixQuery(Guid CompanyId, Guid? PriceListId = null) : IRequest<PriceListMatrixResponse>, ICompanyScopedRequest;

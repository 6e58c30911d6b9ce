/*
 * Carries the company scope and the optional route, salesman, search text, missing and
 * include-inactive filters for a request answered with a DealerMapDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.DealerLocations;

public record GetDealerMapQuery(
    Guid CompanyId,
    Guid? RouteId = null,
    Guid? SalesmanId = null,
    string? Search = null,
    bool Missing = false,
    bool IncludeInactive = false) : IRequest<DealerMapDto>, ICompanyScopedRequest;

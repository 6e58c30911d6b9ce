/*
 * Describes a MediatR query that returns a TopGpCustomersDto for one company, with optional
 * from/to dates and account group.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetTopGpCustomersQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    Guid? AccountGroupId = null) : IRequest<TopGpCustomersDto>, ICompanyScopedRequest;

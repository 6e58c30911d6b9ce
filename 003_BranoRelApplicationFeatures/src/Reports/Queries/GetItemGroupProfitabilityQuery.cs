using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>Item-group-wise profitability for a date range.</summary>
public record GetItemGroupProfitabilityQuery(Guid CompanyId, DateOnly FromDate, DateOnly ToDate)
    : IRequest<ItemGroupProfitabilityDto>, ICompanyScopedRequest;

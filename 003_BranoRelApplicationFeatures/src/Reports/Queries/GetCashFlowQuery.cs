/*
 * A MediatR request that carries a company id and an optional date range, and is answered with a
 * CashFlowDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetCashFlowQuery(
    Guid CompanyId, DateOnly? FromDate, DateOnly? ToDate) : IRequest<CashFlowDto>, ICompanyScopedRequest;

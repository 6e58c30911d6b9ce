/*
 * Carries a company id and an optional date to the MediatR handler that returns a CashDaybookDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetCashDaybookQuery(Guid CompanyId, DateOnly? Date = null)
    : IRequest<CashDaybookDto>, ICompanyScopedRequest;

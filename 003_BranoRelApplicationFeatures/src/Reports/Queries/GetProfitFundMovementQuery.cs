/*
 * Declares a company-scoped MediatR request whose handler returns a ProfitFundMovementDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Both dates are nullable, unlike the required period on the profit and loss query.
/// </summary>
public record GetProfitFundMovementQuery(
    Guid CompanyId,
    DateOnly? FromDate,
    DateOnly? ToDate)
    : IRequest<ProfitFundMovementDto>, ICompanyScopedRequest;

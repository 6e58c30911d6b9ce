/*
 * MediatR request carrying a company id and optional date, answered with a BalanceSheetDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetBalanceSheetQuery(Guid CompanyId, DateOnly? AsOfDate) : IRequest<BalanceSheetDto>, ICompanyScopedRequest;

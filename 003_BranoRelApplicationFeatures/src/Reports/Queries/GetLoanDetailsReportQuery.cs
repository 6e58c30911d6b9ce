/*
 * A MediatR request that asks for one company's loan details report, answered with a
 * LoanDetailsReportDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;
namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Only CompanyId is required; the date and group or ledger filters default to null when omitted.
/// </summary>
public record GetLoanDetailsReportQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    Guid? AccountGroupId = null,
    Guid? LedgerId = null) : IRequest<LoanDetailsReportDto>, ICompanyScopedRequest;

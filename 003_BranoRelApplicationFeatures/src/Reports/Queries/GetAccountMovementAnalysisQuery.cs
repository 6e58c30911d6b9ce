using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Account movement analysis query.
/// معدل حركة الحساب (Account Movement Analysis) for a period, with optional
/// filtering by account group or ledger.
/// </summary>
/// <param name="CompanyId">Company identifier.</param>
/// <param name="FromDate">Period start date.</param>
/// <param name="ToDate">Period end date.</param>
/// <param name="AccountGroupId">Optional: account group filter.</param>
/// <param name="LedgerId">Optional: ledger filter.</param>
public record GetAccountMovementAnalysisQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? AccountGroupId = null,
    Guid? LedgerId = null) : IRequest<AccountMovementAnalysisDto>, ICompanyScopedRequest;

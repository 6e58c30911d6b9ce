using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Debit/Credit movement per Account Group (or per Ledger) for a date range.
/// </summary>
public record GetLedgerMovementQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? LedgerId = null,
    Guid? AccountGroupId = null)
    : IRequest<LedgerMovementDto>, ICompanyScopedRequest;

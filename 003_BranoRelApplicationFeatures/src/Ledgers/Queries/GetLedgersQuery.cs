/*
 * Requests one page of ledger DTOs for a single company and is marked as a company-scoped request.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Shared.Pagination;
using MediatR;

namespace BranoRel.Application.Features.Ledgers.Queries;

public record GetLedgersQuery(
    Guid CompanyId,
    PaginationRequest Pagination) : IRequest<PagedList<LedgerDto>>, ICompanyScopedRequest;

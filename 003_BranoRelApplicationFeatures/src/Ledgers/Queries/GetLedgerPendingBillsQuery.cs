using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Ledgers.Dtos;

namespace BranoRel.Application.Features.Ledgers.Queries;

/// Every bill the party still owes. <c>AsOfDate</c> is the cut-off.
public record GetLedgerPendingBillsQuery(Guid CompanyId, Guid LedgerId, DateOnly? AsOfDate = null)
    : IRequest<IReadOnlyList<LedgerPendingBillDto>>, ICompanyScopedRequest;

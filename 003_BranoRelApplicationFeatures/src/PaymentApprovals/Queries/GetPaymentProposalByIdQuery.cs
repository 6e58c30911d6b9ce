/*
 * Loads one payment proposal by id for a given company, reading it without change tracking, and
 * builds the DTO through the shared PaymentProposalMapper. If no proposal matches, a
 * NotFoundException naming the entity and proposal id is thrown.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Domain.Entities.Payments;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Queries;

public record GetPaymentProposalByIdQuery(Guid CompanyId, Guid ProposalId) : IRequest<PaymentProposalDto>, ICompanyScopedRequest;

public class GetPaymentProposalByIdQueryHandler : IRequestHandler<GetPaymentProposalByIdQuery, PaymentProposalDto>
{
    private readonly IApplicationDbContext _db;

    public GetPaymentProposalByIdQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<PaymentProposalDto> Handle(GetPaymentProposalByIdQuery request, CancellationToken cancellationToken)
    {
        var proposal = await _db.PaymentProposals
            .AsNoTracking()
            .FirstOrDefaultAsync(p =>
                p.Id == request.ProposalId &&
                p.CompanyId == request.CompanyId,
                cancellationToken)
            ?? throw new NotFoundException(nameof(PaymentProposal), request.ProposalId);

        return await PaymentProposalMapper.ToDtoAsync(_db, proposal, cancellationToken);
    }
}

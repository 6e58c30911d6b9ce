/*
 * Lists a company's payment proposals, newest first. Status and proposing user narrow the list
 * when given. The loaded entities are then turned into DTOs by the shared mapper.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Domain.Entities.Payments;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Queries;

public record GetPaymentProposalsQuery(
    Guid CompanyId,
    PaymentProposalStatus? Status,
    Guid? ProposedByUserId) : IRequest<IReadOnlyList<PaymentProposalDto>>, ICompanyScopedRequest;

public class GetPaymentProposalsQueryHandler : IRequestHandler<GetPaymentProposalsQuery, IReadOnlyList<PaymentProposalDto>>
{
    private readonly IApplicationDbContext _db;

    public GetPaymentProposalsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<PaymentProposalDto>> Handle(
        GetPaymentProposalsQuery request,
        CancellationToken cancellationToken)
    {
        var q = _db.PaymentProposals.AsNoTracking().Where(p => p.CompanyId == request.CompanyId);
        // Each filter is added only when its value is supplied, so null means no restriction; with
        // both null, every proposal of the company is returned.
        if (request.Status.HasValue)
            q = q.Where(p => p.Status == request.Status.Value);
        if (request.ProposedByUserId.HasValue)
            q = q.Where(p => p.ProposedByUserId == request.ProposedByUserId.Value);

        // Sorting by ProposedAtUtc descending happens in the database before the rows are loaded
        // untracked.
        var proposals = await q.OrderByDescending(p => p.ProposedAtUtc).ToListAsync(cancellationToken);
        // The context is passed along with the loaded entities so the mapper can read from it
        // while building the DTOs.
        return await PaymentProposalMapper.ToDtosAsync(_db, proposals, cancellationToken);
    }
}

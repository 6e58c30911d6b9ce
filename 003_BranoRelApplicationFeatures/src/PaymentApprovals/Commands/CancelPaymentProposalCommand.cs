/*
 * Cancels a proposal for the signed-in user: it checks sign-in first, loads the proposal matched
 * on both id and company, lets the entity's Cancel apply the change with the user's id, saves, and
 * maps the saved entity to a DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Commands;

/// <summary>
/// Cancels a payment proposal on behalf of the signed-in user. No
/// FluentValidation validator exists for this command.
/// </summary>
public record CancelPaymentProposalCommand(
    Guid CompanyId,
    Guid ProposalId) : IRequest<PaymentProposalDto>, ICompanyScopedRequest;

public class CancelPaymentProposalCommandHandler : IRequestHandler<CancelPaymentProposalCommand, PaymentProposalDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public CancelPaymentProposalCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<PaymentProposalDto> Handle(CancelPaymentProposalCommand request, CancellationToken cancellationToken)
    {
        if (_currentUser.UserId is not { } userId)
        {
            throw new ForbiddenException("You must be signed in to cancel a payment proposal.");
        }

        // Matching on CompanyId as well as id makes a proposal from another company come back as
        // NotFound, and the entity is loaded without AsNoTracking so the change made by Cancel is
        // what SaveChangesAsync writes.
        var proposal = await _db.PaymentProposals
            .FirstOrDefaultAsync(p => p.Id == request.ProposalId && p.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException("PaymentProposal", request.ProposalId);

        proposal.Cancel(userId);

        await _db.SaveChangesAsync(cancellationToken);

        return await PaymentProposalMapper.ToDtoAsync(_db, proposal, cancellationToken);
    }
}

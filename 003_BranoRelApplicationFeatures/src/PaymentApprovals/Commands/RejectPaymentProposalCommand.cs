/*
 * Rejects a payment proposal in the signed-in user's name as checker. The validator requires both
 * ids and a reason. The handler then checks sign-in, reads the checker's name, loads the proposal
 * matched on id and company, and passes checker id, name and reason to the entity's Reject before
 * saving and mapping to a DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Commands;

public record RejectPaymentProposalCommand(
    Guid CompanyId,
    Guid ProposalId,
    string Reason) : IRequest<PaymentProposalDto>, ICompanyScopedRequest;

public class RejectPaymentProposalCommandValidator : AbstractValidator<RejectPaymentProposalCommand>
{
    public RejectPaymentProposalCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.ProposalId).NotEmpty();
        // NotEmpty on a string fails for null, empty and whitespace-only values, so a blank reason
        // fails validation with this message.
        RuleFor(x => x.Reason).NotEmpty().WithMessage("A reason is required when rejecting a payment proposal.");
    }
}

public class RejectPaymentProposalCommandHandler : IRequestHandler<RejectPaymentProposalCommand, PaymentProposalDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public RejectPaymentProposalCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<PaymentProposalDto> Handle(RejectPaymentProposalCommand request, CancellationToken cancellationToken)
    {
        if (_currentUser.UserId is not { } checkerUserId)
        {
            throw new ForbiddenException("You must be signed in to reject a payment proposal.");
        }

        // Read without tracking because only FullName is needed, which Reject records along with
        // the checker id.
        var checker = await _db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == checkerUserId, cancellationToken)
            ?? throw new NotFoundException("User", checkerUserId);

        // Loaded tracked and matched on company as well as id, so another company's proposal is
        // NotFound and the changes made by Reject are saved.
        var proposal = await _db.PaymentProposals
            .FirstOrDefaultAsync(p => p.Id == request.ProposalId && p.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException("PaymentProposal", request.ProposalId);

        proposal.Reject(checkerUserId, checker.FullName, request.Reason);

        await _db.SaveChangesAsync(cancellationToken);

        return await PaymentProposalMapper.ToDtoAsync(_db, proposal, cancellationToken);
    }
}

/*
 * Applies a policy change to one branch. FluentValidation checks the command first. The handler
 * then checks the caller's branch access through BranchScope, loads the branch within the company,
 * refuses head office, stores the policy as JSON and returns it read back from the saved text.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.BranchSync.Policy;

/// <summary>
/// Sets the policy on a branch the caller has access to.
/// </summary>
public sealed record UpdateBranchPolicyCommand(
        Guid CompanyId,
        Guid BranchId,
        BranchPolicy Policy) : IRequest<BranchPolicyDto>, ICompanyScopedRequest;

public sealed class UpdateBranchPolicyCommandValidator : AbstractValidator<UpdateBranchPolicyCommand>
{
    public UpdateBranchPolicyCommandValidator()
    {
        RuleFor(x => x.BranchId).NotEmpty();
        RuleFor(x => x.Policy).NotNull();

        // The When guard skips this check when Policy is null, so NotNull reports the missing
        // policy. It also skips a null limit, which means no limit; 3651 fails.
        RuleFor(x => x.Policy.MaxBackdatedDays)
            .InclusiveBetween(0, 3650)
            .When(x => x.Policy is { MaxBackdatedDays: not null })
            .WithMessage("Back-dated entries: 0 (today only) to 3650 days, or empty for no limit.");
    }
}

public sealed class UpdateBranchPolicyCommandHandler(
    IApplicationDbContext db, ICurrentUserService user)
    : IRequestHandler<UpdateBranchPolicyCommand, BranchPolicyDto>
{
    public async Task<BranchPolicyDto> Handle(UpdateBranchPolicyCommand request, CancellationToken ct)
    {
        // This runs before the branch is loaded, so a user whose grants name other branches is
        // refused first. Users with no grant rows pass.
        await BranchScope.EnsureAsync(db, user, request.CompanyId, request.BranchId, ct);

        var branch = await db.Branches.FirstOrDefaultAsync(
            b => b.Id == request.BranchId && b.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Branch), request.BranchId);

        // Head office is never served by this pipeline, so a policy would just sit
        // there doing nothing while looking configured. Refuse it rather than allow
        // a quiet no-op.
        if (branch.IsHeadquarters)
            throw new ConflictException(
                "These settings are for branches. The head office works on the HQ server itself.");

        branch.SetPolicy(request.Policy.ToJson());
        await db.SaveChangesAsync(ct);
        // The policy is parsed back from branch.PolicyJson, so the reply shows the stored form
        // rather than the request object.
        return new BranchPolicyDto(branch.Id, branch.BranchCode, branch.BranchName,
                                   branch.IsHeadquarters, BranchPolicy.FromJson(branch.PolicyJson));
    }
}

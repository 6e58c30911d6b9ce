/*
 * Checks a command that sets a user's branch logins: a user id, a non-null list whose entries each
 * name a branch and role, and no branch listed twice.
 */
using System.Linq;
using FluentValidation;

namespace BranoRel.Application.Features.BranchSync.Users;

public sealed class SetUserBranchLoginsCommandValidator : AbstractValidator<SetUserBranchLoginsCommand>
{
    public SetUserBranchLoginsCommandValidator()
    {
        RuleFor(x => x.UserId).NotEmpty();
        RuleFor(x => x.Logins).NotNull();
        RuleForEach(x => x.Logins).ChildRules(l =>
        {
            l.RuleFor(x => x.BranchId).NotEmpty();
            l.RuleFor(x => x.RoleId).NotEmpty().WithMessage("Pick the role the user has at the branch.");
        });
        // A null list passes here so only NotNull reports it. Branches A, B, A give 2 distinct
        // against a count of 3, so the rule fails.
        RuleFor(x => x.Logins).Must(l => l is null || l.Select(x => x.BranchId).Distinct().Count() == l.Count)
            .WithMessage("A branch is listed twice - a user has one role per branch.");
    }
}

using BranoRel.Application.Features.Companies.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// Creates a company (firm / division).
///
/// Optionally also creates the first administrator for the company.
///
/// A company can also be a group of at least two different member companies. A group
/// has no users of its own, so no administrator can be created with it.
/// </summary>
public record CreateCompanyCommand(
    string Name,
    DateOnly BooksBeginningFrom,
    DateOnly CurrentFinancialYearFrom,
    bool IsGstEnabled,
    bool IsTdsEnabled,
    bool IsTcsEnabled,
    bool IsPayrollEnabled,
    bool IsCostCentresEnabled,
    bool IsBatchTrackingEnabled,
    bool IsMultiCurrencyEnabled,
    bool CreateAdminUser = false,
    string? AdminFullName = null,
    string? AdminEmail = null,
    string? AdminPhone = null,
    string? AdminPassword = null,
    string? AdminSecurityQuestion = null,
    string? AdminSecurityAnswer = null,
    bool IsGroup = false,
    IReadOnlyList<Guid>? GroupMemberCompanyIds = null,
    bool AddStarterMasters = true)
    : IRequest<CompanyDto>;

public class CreateCompanyCommandValidator : AbstractValidator<CreateCompanyCommand>
{
    public CreateCompanyCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(300);
        // Equal dates pass; only a financial year starting earlier than the books date is
        // rejected.
        RuleFor(x => x.CurrentFinancialYearFrom)
            .GreaterThanOrEqualTo(x => x.BooksBeginningFrom)
            .WithMessage("Financial year start cannot be before the books-beginning-from date.");

        When(x => x.IsGroup, () =>
        {
            // Duplicate ids are removed before counting, so listing the same company twice does
            // not reach the minimum of two. A null list fails NotNull and is also rejected by the
            // Must check.
            RuleFor(x => x.GroupMemberCompanyIds)
                .NotNull()
                .Must(ids => ids is not null && ids.Distinct().Count() >= 2)
                .WithMessage($"Choose at least {2} different companies for the group.");

            // Checked only for groups; a group that also asks for an administrator fails
            // validation here.
            RuleFor(x => x.CreateAdminUser)
                .Equal(false)
                .WithMessage("A group company has no users of its own - give people access to it from the user's company access instead.");
        });

        When(x => x.CreateAdminUser, () =>
        {
            // Email is optional: the format is checked only when a non-blank value is given, so
            // null, empty or whitespace-only input passes.
            When(x => !string.IsNullOrWhiteSpace(x.AdminEmail), () =>
                RuleFor(x => x.AdminEmail!).EmailAddress().WithMessage("A valid admin email is required if provided."));
            // Applies only when CreateAdminUser is true. Otherwise the password may be null or
            // short without failing.
            RuleFor(x => x.AdminPassword!).NotEmpty().MinimumLength(6).WithMessage("Admin password must be at least 6 digits/characters.");
        });
    }
}

/*
 * Carries a company deletion request with the owner's credentials and a backup acknowledgement,
 * and the paired validator rejects it when the id is missing, a credential is blank, or the
 * acknowledgement is not given.
 */
using System;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;
using MediatR;
using FluentValidation;

namespace BranoRel.Application.Features.Companies.Commands;

public record DeleteCompanyCommand(
    Guid CompanyId,
    string OwnerUsername,
    string OwnerPassword,
    bool ConfirmedBackupDownloaded
) : IRequest<DeleteCompanyResultDto>, ICompanyScopedRequest, IAllowedOnGroupCompany;

public class DeleteCompanyCommandValidator : AbstractValidator<DeleteCompanyCommand>
{
    public DeleteCompanyCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty.
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.OwnerUsername).NotEmpty()
            .WithMessage("The Owner's username is required to authorize company deletion.");
        RuleFor(x => x.OwnerPassword).NotEmpty()
            .WithMessage("The Owner's password is required to authorize company deletion.");
        // A false value, including an omitted flag that defaults to false, fails validation.
        RuleFor(x => x.ConfirmedBackupDownloaded).Equal(true)
            .WithMessage("You must acknowledge that a backup has been downloaded before deletion.");
    }
}

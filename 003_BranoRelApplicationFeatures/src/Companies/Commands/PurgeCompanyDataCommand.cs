using System;
using FluentValidation;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;

namespace BranoRel.Application.Features.Companies.Commands;

public record PurgeCompanyDataCommand(Guid CompanyId, DateOnly CutOffDate, string ConfirmationCompanyName) : IRequest<PurgeCompanyDataResultDto>, ICompanyScopedRequest;

public class PurgeCompanyDataCommandValidator : AbstractValidator<PurgeCompanyDataCommand>
{
    public PurgeCompanyDataCommandValidator()
    {
        // NotEmpty rejects Guid.Empty.
        RuleFor(x => x.CompanyId).NotEmpty();
        // NotEmpty rejects default(DateOnly), so an unset cut-off date fails validation.
        RuleFor(x => x.CutOffDate).NotEmpty();
        // This rule only requires a value. Whether it matches the company name is not checked
        // here.
        RuleFor(x => x.ConfirmationCompanyName).NotEmpty().WithMessage("You must enter the exact company name to confirm data purge.");
    }
}

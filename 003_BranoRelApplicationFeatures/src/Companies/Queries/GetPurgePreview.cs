/*
 * Declares a company-scoped purge preview query for a company and cut-off date, and a validator
 * requiring both values.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Queries;

public record GetPurgePreviewQuery(Guid CompanyId, DateOnly CutOffDate)
    : IRequest<PurgePreviewDto>, ICompanyScopedRequest;

public class GetPurgePreviewQueryValidator : AbstractValidator<GetPurgePreviewQuery>
{
    public GetPurgePreviewQueryValidator()
    {
        // NotEmpty rejects Guid.Empty here and default(DateOnly) in the next rule.
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.CutOffDate).NotEmpty();
    }
}

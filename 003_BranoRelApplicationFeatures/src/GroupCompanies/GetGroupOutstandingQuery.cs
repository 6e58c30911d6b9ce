/*
 * Rejects a group outstanding request whose GroupId is null or its type's default value, using
 * FluentValidation's NotEmpty rule.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

public class GetGroupOutstandingQueryValidator : AbstractValidator<GetGroupOutstandingQuery>
{
    public GetGroupOutstandingQueryValidator()
    {
        RuleFor(x => x.GroupId).NotEmpty();
    }
}

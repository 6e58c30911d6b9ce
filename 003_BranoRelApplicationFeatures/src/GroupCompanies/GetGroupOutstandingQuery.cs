using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Outstanding figures for a group as of AsOfDate; only the group id is validated here.
/// </summary>
public record GetGroupOutstandingQuery(Guid GroupId, DateOnly? AsOfDate)
    : IRequest<GroupOutstandingDto>, IGroupReportRequest;

public class GetGroupOutstandingQueryValidator : AbstractValidator<GetGroupOutstandingQuery>
{
    public GetGroupOutstandingQueryValidator()
    {
        RuleFor(x => x.GroupId).NotEmpty();
    }
}

using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Group-level sales target attainment as on an optional date (R16).
/// </summary>
public record GetGroupTargetsQuery(Guid GroupId, DateOnly? AsOnDate)
    : IRequest<GroupTargetsDto>, IGroupReportRequest;

/// <summary>
/// AsOnDate has no rule, so any date or null passes.
/// </summary>
public class GetGroupTargetsQueryValidator : AbstractValidator<GetGroupTargetsQuery>
{
    public GetGroupTargetsQueryValidator()
    {
        // NotEmpty rejects Guid.Empty as well as a missing id.
        RuleFor(x => x.GroupId).NotEmpty();
    }
}

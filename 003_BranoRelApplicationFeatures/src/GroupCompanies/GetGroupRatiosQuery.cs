using FluentValidation;
using MediatR;
using BranoRel.Application.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Consolidated ratios for a group over one period — the group head's
/// "how is the business doing" sheet: cash & bank, dues, stock, working
/// capital, flows, and every ratio (Tally-defined shapes) the way Tally's
/// Ratio Analysis reads, one column per member company.
/// </summary>
public record GetGroupRatiosQuery(Guid GroupId, DateOnly? FromDate, DateOnly? AsOnDate)
    : IRequest<GroupRatiosDto>, IGroupReportRequest;

public class GetGroupRatiosQueryValidator : AbstractValidator<GetGroupRatiosQuery>
{
    public GetGroupRatiosQueryValidator()
    {
        // A request for the all-default group id is rejected before any lookup.
        RuleFor(x => x.GroupId).NotEmpty();
        // The period check looks at both dates together, so it runs on the whole request rather
        // than on one field.
        RuleFor(x => x).Must(x => GroupReportValidation.PeriodOk(x.FromDate, x.AsOnDate))
            .WithMessage("Choose a period of at most 10 years.");
    }
}

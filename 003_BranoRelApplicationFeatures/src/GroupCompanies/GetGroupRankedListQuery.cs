using FluentValidation;
using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// One group report as a single list, ranked: the biggest receivable or
/// payable first. <see cref="GroupListKeys"/> names the lists.
/// </summary>
public record GetGroupRankedListQuery(
    Guid GroupId,
    string ListKey,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null)
    : IRequest<GroupRankedListDto>, IGroupReportRequest, IAllowedOnGroupCompany;

/// <summary>
/// Both dates are checked together at the object level, because the period rule depends on the
/// pair.
/// </summary>
public class GetGroupRankedListQueryValidator : AbstractValidator<GetGroupRankedListQuery>
{
    public GetGroupRankedListQueryValidator()
    {
        RuleFor(x => x.GroupId).NotEmpty();
        // Any key outside the known lists is rejected before the handler runs.
        RuleFor(x => x.ListKey).Must(k => GroupListKeys.All.Contains(k))
            .WithMessage("This report is not available for a group company.");
        RuleFor(x => x).Must(x => GroupReportValidation.PeriodOk(x.FromDate, x.ToDate))
            .WithMessage("Choose a period of at most 10 years.");
    }
}

/*
 * Validates a group report request, then builds one combined statement from per-company reports.
 * The handler loads the group and resolves the period. The runner then calls the supplied lambda
 * with company ids, and each call sends a GetGpPlReportQuery through MediatR. The collected
 * results feed both the report header and the statement builder.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Queries;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>Group P&amp;L.</summary>
public record GetGroupGpPlQuery(Guid GroupId, DateOnly? FromDate, DateOnly? ToDate)
    : IRequest<GroupStatementDto>, IGroupReportRequest, IAllowedOnGroupCompany;

public class GetGroupGpPlQueryValidator : AbstractValidator<GetGroupGpPlQuery>
{
    public GetGroupGpPlQueryValidator()
    {
        RuleFor(x => x.GroupId).NotEmpty();
        // The rule targets the whole request so that the period check sees both nullable dates
        // together rather than each on its own.
        RuleFor(x => x).Must(x => GroupReportValidation.PeriodOk(x.FromDate, x.ToDate))
            .WithMessage("Choose a period of at most 10 years.");
    }
}

public class GetGroupGpPlQueryHandler : IRequestHandler<GetGroupGpPlQuery, GroupStatementDto>
{
    private readonly IGroupReportRunner _runner;
    private readonly IMediator _mediator;

    public GetGroupGpPlQueryHandler(IGroupReportRunner runner, IMediator mediator)
    {
        _runner = runner;
        _mediator = mediator;
    }

    public async Task<GroupStatementDto> Handle(GetGroupGpPlQuery request, CancellationToken ct)
    {
        var group = await _runner.LoadAsync(request.GroupId, ct);
        // The period is resolved only once, so the per-company queries, the header and the
        // returned statement all use the same from and to dates.
        var (fromDate, to) = GroupReportMath.Period(request.FromDate, request.ToDate);
        var results = await _runner.RunAsync(group,
            id => _mediator.Send(new GetGpPlReportQuery(id, fromDate, to), ct), ct);
        return new GroupStatementDto(GroupReportMath.Header(group, results, fromDate, to),
            GroupStatementBuilders.GpPl(results));
    }
}

/*
 * Answers the group cash daybook request by loading the group, sending the single-company cash
 * daybook query once for each member through the runner, and passing the member results to the
 * shared header and statement builders.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Features.Reports.Queries;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>The cash daybook for one day across the group's companies.</summary>
public record GetGroupCashDaybookQuery(Guid GroupId, DateOnly? Date) : IRequest<GroupStatementDto>, IGroupReportRequest;

/// <summary>Request validation for <see cref="GetGroupCashDaybookQuery"/>.</summary>
public class GetGroupCashDaybookQueryValidator : AbstractValidator<GetGroupCashDaybookQuery>
{
    public GetGroupCashDaybookQueryValidator() => RuleFor(x => x.GroupId).NotEmpty();
}

/// <summary>Builds the cash daybook across the selected companies.</summary>
public class GetGroupCashDaybookQueryHandler : IRequestHandler<GetGroupCashDaybookQuery, GroupStatementDto>
{
    private readonly IGroupReportRunner _runner;
    private readonly IMediator _mediator;

    public GetGroupCashDaybookQueryHandler(IGroupReportRunner runner, IMediator mediator)
    {
        _runner = runner;
        _mediator = mediator;
    }

    public async Task<GroupStatementDto> Handle(GetGroupCashDaybookQuery request, CancellationToken ct)
    {
        var group = await _runner.LoadAsync(request.GroupId, ct);
        // With no date given, the business clock's current day is used, and that one date goes to
        // every member query and to the header.
        var date = request.Date ?? BusinessClock.Today;
        var results = await _runner.RunAsync(group, id => _mediator.Send(new GetCashDaybookQuery(id, date), ct), ct);
        // Each result's position becomes its column, and members whose result is not Ok keep zero
        // amounts.
        return new GroupStatementDto(GroupReportMath.Header(group, results, null, date), GroupStatementBuilders.CashDaybook(results));
    }
}

using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// One group's cash and bank balances as at a date (defaults to today), consolidated
/// across every member company — each ledger summed into one row across the companies.
/// </summary>
public record GetGroupCashBankQuery(
    Guid GroupId,
    DateOnly? AsOfDate = null) : IRequest<GroupCashBankDto>, IGroupReportRequest;

public class GetGroupCashBankQueryValidator : AbstractValidator<GetGroupCashBankQuery>
{
    public GetGroupCashBankQueryValidator()
    {
        // Only the group id is required; a missing date falls back to today in the handler.
        RuleFor(x => x.GroupId).NotEmpty();
    }
}

/// <summary>
/// Fans <c>GetCashBankSummaryQuery</c> (already built per company) out across the members,
/// then joins the per-company rows into one consolidated set.
/// </summary>
public class GetGroupCashBankQueryHandler : IRequestHandler<GetGroupCashBankQuery, GroupCashBankDto>
{
    private readonly IGroupReportRunner _runner;
    private readonly IMediator _mediator;

    public GetGroupCashBankQueryHandler(IGroupReportRunner runner, IMediator mediator)
    {
        _runner = runner;
        _mediator = mediator;
    }

    public async Task<GroupCashBankDto> Handle(GetGroupCashBankQuery request, CancellationToken ct)
    {
        var group = await _runner.LoadAsync(request.GroupId, ct);
        // The date is fixed here before the fan-out, so every member is read as at the same day.
        var asOf = request.AsOfDate ?? BusinessClock.Today;

        var results = await _runner.RunAsync(group,
            id => _mediator.Send(new GetCashBankSummaryQuery(id, asOf), ct), ct);

        // Ledger identity is (name, group) — virtually every company has a "Cash" ledger under
        // the built-in "Cash-in-hand", and summing across companies is the whole point here.
        var n = results.Count;
        // The merger is sized to the member count, and index i ties each amount to that member's
        // column, even for members that failed.
        var merger = new ColumnMerger(n);
        var totals = new decimal[n];

        for (var i = 0; i < n; i++)
        {
            // A failed member adds nothing, so its column total stays zero while its slot keeps
            // the columns aligned.
            if (!results[i].Ok) continue;
            foreach (var line in results[i].Data.Lines)
            {
                // signed balance straight from debit/credit, so an overdrawn bank keeps its sign.
                var balance = line.Debit - line.Credit;
                merger.Add(i, line.LedgerName, line.GroupName, balance);
                // The per-member total uses the same signed balance as the merged rows, so a
                // column's lines add up to its total.
                totals[i] += balance;
            }
        }

        // Sections are not grossed, so debit and credit balances net within each ledger row rather
        // than being split apart.
        return new GroupCashBankDto(
            GroupReportMath.Header(group, results, null, asOf),
            merger.ToLines(false), totals, totals.Sum());
    }
}

/*
 * Builds group reports by sending each member company's single-company report query through the
 * mediator and placing the results side by side, one column per company. Each handler loads the
 * group via the runner and derives the period with GroupReportMath.Period. It then runs the
 * per-company query through runner.RunAsync, merges lines by name with ColumnMerger and adds a
 * header from GroupReportMath.Header. A company whose result is not Ok is skipped, so its column
 * stays zero instead of failing the whole report.
 */
using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>A trial balance of a group — grouped by account group,
/// with a column per member company.</summary>
public record GetGroupTrialBalanceQuery(
    Guid GroupId,
    DateOnly? FromDate,
    DateOnly? ToDate) : IRequest<GroupTrialBalanceDto>, IGroupReportRequest;

public class GetGroupTrialBalanceQueryValidator : AbstractValidator<GetGroupTrialBalanceQuery>
{
    public GetGroupTrialBalanceQueryValidator()
    {
        RuleFor(x => x.GroupId).NotEmpty();
        // The rule is on the whole request so PeriodOk sees both optional dates together.
        RuleFor(x => x).Must(x => GroupReportValidation.PeriodOk(x.FromDate, x.ToDate))
            .WithMessage("Choose a period of at most 10 years.");
    }
}

/// <summary>Runs the per-company trial balance across the group and merges each
/// ledger's signed balance (debit − credit) by name. The merged total is shown on the
/// debit side when positive and on the credit side when negative.</summary>
public class GetGroupTrialBalanceQueryHandler(IGroupReportRunner runner, IMediator mediator)
    : IRequestHandler<GetGroupTrialBalanceQuery, GroupTrialBalanceDto>
{
    public async Task<GroupTrialBalanceDto> Handle(GetGroupTrialBalanceQuery request, CancellationToken ct)
    {
        var group = await runner.LoadAsync(request.GroupId, ct);
        // The resolved dates are used both for the per-company queries and for the header, so the
        // two always match.
        var (fromDate, to) = GroupReportMath.Period(request.FromDate, request.ToDate);

        var results = await runner.RunAsync(group,
            async id => await mediator.Send(new GetTrialBalanceQuery(id, to, fromDate), ct), ct);

        // There is one result per member company. Index c is the same column in the merger and in
        // both totals arrays.
        var n = results.Count;
        var merger = new ColumnMerger(n);
        var debits = new decimal[n];
        var credits = new decimal[n];

        for (var c = 0; c < n; c++)
        {
            // A failed company contributes nothing here, so its debit, credit and every merged
            // amount in its column stay at the default zero.
            if (!results[c].Ok) continue;
            var tb = results[c].Data!;
            debits[c] = tb.TotalDebit;
            credits[c] = tb.TotalCredit;
            // Each ledger is merged as a signed balance. For example, debit 500 and credit 200
            // adds 300 to that company's column.
            foreach (var line in tb.Lines)
                merger.Add(c, line.LedgerName, line.GroupName, line.Debit - line.Credit);
        }

        // The merged total is split by sign. A total of 300 becomes debit 300 and credit 0, and
        // -120 becomes debit 0 and credit 120. A total of zero gives zero on both sides.
        var lines = merger.ToLines(false)
            .Select(l => new GroupTrialBalanceLineDto(
                l.GroupName ?? string.Empty,
                l.Name,
                l.Amounts,
                l.Total > 0 ? l.Total : 0,
                l.Total < 0 ? -l.Total : 0))
            .ToList();

        // The grand totals add up each company's reported TotalDebit and TotalCredit rather than
        // the merged line totals.
        return new GroupTrialBalanceDto(
            GroupReportMath.Header<TrialBalanceDto>(group, results, fromDate, to),
            lines, debits, credits, debits.Sum(), credits.Sum());
    }
}

/// <summary>The Profit &amp; Loss of a group. The trading section (opening stock, direct
/// income / expenses, closing stock, gross profit) and the profit section (indirect
/// income / expenses, net profit) are summed member by member.</summary>
public record GetGroupProfitAndLossQuery(
    Guid GroupId,
    DateOnly? FromDate,
    DateOnly? ToDate) : IRequest<GroupStatementDto>, IGroupReportRequest;

public class GetGroupProfitAndLossQueryValidator : AbstractValidator<GetGroupProfitAndLossQuery>
{
    public GetGroupProfitAndLossQueryValidator()
    {
        RuleFor(x => x.GroupId).NotEmpty();
        RuleFor(x => x).Must(x => GroupReportValidation.PeriodOk(x.FromDate, x.ToDate))
            .WithMessage("Choose a period of at most 10 years.");
    }
}

public class GetGroupProfitAndLossQueryHandler(IGroupReportRunner runner, IMediator mediator)
    : IRequestHandler<GetGroupProfitAndLossQuery, GroupStatementDto>
{
    public async Task<GroupStatementDto> Handle(GetGroupProfitAndLossQuery request, CancellationToken ct)
    {
        var group = await runner.LoadAsync(request.GroupId, ct);
        var (fromDate, to) = GroupReportMath.Period(request.FromDate, request.ToDate);

        var results = await runner.RunAsync(group,
            async id => await mediator.Send(new GetProfitAndLossQuery(id, fromDate, to), ct), ct);
        // Both local functions below capture n and results, so every section has exactly one
        // amount per company.
        var n = results.Count;

        // Rows without individual ledgers — opening/closing stock and the subtotals.
        GroupStatementSectionDto Total(string key, string title,
            Func<ProfitAndLossDto, decimal> value)
        {
            // Amounts for companies whose result is not Ok stay at zero.
            var amounts = new decimal[n];
            for (var c = 0; c < n; c++)
                if (results[c].Ok) amounts[c] = value(results[c].Data!);
            // These rows carry no ledger lines, only a per-company amount and the group sum.
            return new GroupStatementSectionDto(
                key, title, Array.Empty<GroupStatementLineDto>(), amounts, amounts.Sum());
        }

        // Account sections — lines merged by name across companies.
        GroupStatementSectionDto Left(string key, string title,
            Func<ProfitAndLossDto, IReadOnlyList<ProfitAndLossLineDto>> lines,
            Func<ProfitAndLossDto, decimal> total)
        {
            var merger = new ColumnMerger(n);
            var amounts = new decimal[n];
            for (var c = 0; c < n; c++)
            {
                if (!results[c].Ok) continue;
                var pl = results[c].Data!;
                foreach (var line in lines(pl))
                    merger.Add(c, line.LedgerName, null, line.Amount);
                // The section amount is taken from the company's own reported total, not summed
                // from the merged lines.
                amounts[c] = total(pl);
            }
            return new GroupStatementSectionDto(key, title, merger.ToLines(true), amounts, amounts.Sum());
        }

        // The order of this list is the order in which the statement lists its sections.
        var sections = new List<GroupStatementSectionDto>
        {
            Total("openingStock", "Opening Stock", d => d.OpeningStock),
            Left("directIncomes", "Direct Incomes", d => d.DirectIncomes, d => d.DirectIncomeTotal),
            Left("directExpenses", "Direct Expenses", d => d.DirectExpenses, d => d.DirectExpenseTotal),
            Total("closingStock", "Closing Stock", d => d.ClosingStock),
            Total("grossProfit", "Gross Profit / (Loss)", d => d.GrossProfit),
            Left("indirectIncomes", "Indirect Incomes", d => d.IndirectIncomes, d => d.IndirectIncomeTotal),
            Left("indirectExpenses", "Indirect Expenses", d => d.IndirectExpenses, d => d.IndirectExpenseTotal),
            Total("netProfit", "Net Profit / (Loss)", d => d.NetProfit)
        };

        // The header is built from the same results and period as the sections.
        return new GroupStatementDto(
            GroupReportMath.Header<ProfitAndLossDto>(group, results, fromDate, to), sections);
    }
}

/// <summary>The Balance Sheet of a group as at a date.</summary>
public record GetGroupBalanceSheetQuery(
    Guid GroupId,
    DateOnly? AsOfDate) : IRequest<GroupStatementDto>, IGroupReportRequest;

public class GetGroupBalanceSheetQueryValidator : AbstractValidator<GetGroupBalanceSheetQuery>
{
    public GetGroupBalanceSheetQueryValidator()
    {
        // Only the group id is checked here. This request has a single optional as-at date, so
        // there is no period rule.
        RuleFor(x => x.GroupId).NotEmpty();
    }
}

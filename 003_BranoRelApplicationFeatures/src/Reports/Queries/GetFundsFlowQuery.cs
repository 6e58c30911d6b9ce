/*
 * Reports how working capital moves month by month over a date range. The range defaults to the
 * start of the current financial year through today. Working capital on the day before the start
 * is the opening value. Each month bucket's closing is measured at its end date and becomes the
 * next month's opening, so the monthly changes add up to the overall change.
 */
using System.Text.Json;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetFundsFlowQuery(Guid CompanyId, DateOnly? FromDate, DateOnly? ToDate) : IRequest<FundsFlowDto>, ICompanyScopedRequest;

public class GetFundsFlowQueryHandler : IRequestHandler<GetFundsFlowQuery, FundsFlowDto>
{
    private readonly IApplicationDbContext _db;

    public GetFundsFlowQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<FundsFlowDto> Handle(GetFundsFlowQuery request, CancellationToken cancellationToken)
    {
        var company = await _db.Companies
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);

        // An unknown company fails with NotFoundException before any calculation runs.
        if (company == null)
            throw new NotFoundException(nameof(Company), request.CompanyId);

        var toDate = request.ToDate ?? BusinessClock.Today;
        var fromDate = request.FromDate ?? BranoRel.Application.Features.Reports.Common.FinancialYearHelper.GetCurrentFinancialYearStart(toDate);
        var months = CashFlowHelper.BuildMonthBuckets(fromDate, toDate);

        // Measuring at the day before fromDate keeps the first day's movements inside the first
        // month.
        var openingWc = await FundsFlowHelper.GetWorkingCapitalAsync(_db, request.CompanyId, fromDate.AddDays(-1), cancellationToken);

        var result = new List<FundsFlowMonthDto>();
        var runningOpening = openingWc;

        foreach (var m in months)
        {
            // Runs one working-capital calculation per month bucket.
            var closing = await FundsFlowHelper.GetWorkingCapitalAsync(_db, request.CompanyId, m.End, cancellationToken);
            result.Add(new FundsFlowMonthDto(m.Label, m.Start, runningOpening, closing, closing - runningOpening));
            runningOpening = closing;
        }

        // The final running value is the closing working capital at the last bucket's end. If
        // there are no buckets, it equals the opening and the change is zero.
        return new FundsFlowDto(fromDate, toDate, result, openingWc, runningOpening, runningOpening - openingWc);
    }
}

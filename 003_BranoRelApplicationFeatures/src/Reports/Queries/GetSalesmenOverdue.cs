/*
 * Builds an overdue-receivables report grouped per salesman. Handle first runs the
 * outstanding-bills handler with FIFO settlement and keeps receivables with a positive overdue-day
 * count. It then looks up each bill's ledger to find the assigned executive id, and looks up that
 * id to find a salesman name. Bills are grouped by executive id into per-salesman rows and a grand
 * total.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Salesmen-Overdue report — overdue receivable BILLS (still pending, past
/// due date) grouped under the salesman assigned to that bill's LEDGER
/// (Ledger.AssignedExecutiveId). Reuses the outstanding-bills selector.
/// </summary>
public record GetSalesmenOverdueQuery(Guid CompanyId, DateOnly? AsOfDate)
    : IRequest<SalesmanOverdueReportDto>, ICompanyScopedRequest;

public class GetSalesmenOverdueQueryHandler
    : IRequestHandler<GetSalesmenOverdueQuery, SalesmanOverdueReportDto>
{
    private readonly IApplicationDbContext _db;

    public GetSalesmenOverdueQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<SalesmanOverdueReportDto> Handle(
        GetSalesmenOverdueQuery request, CancellationToken cancellationToken)
    {
        // The outstanding-bills handler is constructed and called directly on the same context
        // rather than dispatched through MediatR. The report reuses its AsOfDate.
        var outstanding = await new GetOutstandingBillsQueryHandler(_db).Handle(
            new GetOutstandingBillsQuery(request.CompanyId, request.AsOfDate,
                UnreferencedSettlementMethod.Fifo),
            cancellationToken);

        // Overdue receivable bills only: past due date, pending.
        var overdueBills = outstanding.Receivables
            .Where(r => r.OverdueDays.HasValue && r.OverdueDays.Value > 0)
            .ToList();

        // The early return skips both lookups below and yields an empty row list with a zero
        // total.
        if (overdueBills.Count == 0)
            return new SalesmanOverdueReportDto(outstanding.AsOfDate,
                Array.Empty<SalesmanOverdueDto>(), 0m);

        var ledgerIds = overdueBills.Select(r => r.LedgerId).Distinct().ToList();

        // Ledger.AssignedExecutiveId → the assigned salesman.
        var executiveByLedger = await _db.Ledgers.AsNoTracking()
            .Where(l => ledgerIds.Contains(l.Id))
            .Select(l => new { l.Id, l.AssignedExecutiveId })
            .ToDictionaryAsync(l => l.Id, l => l.AssignedExecutiveId, cancellationToken);

        // Only non-null executive ids are looked up. An id with no matching salesman shows later
        // as (unknown salesman).
        var salesmanIds = executiveByLedger.Values
            .Where(v => v.HasValue).Select(v => v!.Value).Distinct().ToList();

        var salesmanNames = await _db.Salesmen.AsNoTracking()
            .Where(s => salesmanIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, cancellationToken);

        // A ledger with no assigned executive, or one absent from the lookup, gives a null key and
        // goes under Unassigned. Example: ledger A (salesman X) has bills of 100 at 5 days and 50
        // at 12 days, and unassigned ledger B has 30. This gives X with 2 bills, 150 and max 12
        // days, then Unassigned with 1 bill and 30.
        var groups = overdueBills
            .GroupBy(r => executiveByLedger.GetValueOrDefault(r.LedgerId))
            .Select(g => new SalesmanOverdueDto(
                g.Key,
                g.Key.HasValue
                    ? salesmanNames.GetValueOrDefault(g.Key.Value, "(unknown salesman)")
                    : "Unassigned",
                g.Count(),
                g.Sum(r => r.PendingAmount),
                g.Max(r => r.OverdueDays.GetValueOrDefault())))
            .OrderByDescending(x => x.OverdueAmount)
            .ToList();

        // Summing the group rows gives the pending total of every overdue bill, which is 180 in
        // the example above.
        return new SalesmanOverdueReportDto(
            outstanding.AsOfDate,
            groups,
            groups.Sum(i => i.OverdueAmount));
    }
}

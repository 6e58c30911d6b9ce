using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Salesman Receivables Statement.
///
/// A read-only <em>view</em> over the existing receivables-ageing report — it
/// adds <b>no new balance math</b>. It runs exactly the outstanding-bills
/// computation the ageing report runs (<see cref="GetOutstandingBillsQuery"/>,
/// whose math is the character-for-character-pinned
/// <c>GetReceivablesAgeingQuery</c>), then groups the resulting rows by the
/// salesman each ledger is assigned to.
///
/// The bill / ageing / per-ledger outstanding lists stay available on the
/// ageing report itself; this query only adds the salesman rollup.
///
/// The salesman is resolved <b>per ledger</b>: each bill row is attached to the
/// assigned salesman of its <c>LedgerId</c>. Every row rolls up exactly once —
/// a ledger is assigned to zero or one salesman — and bills of ledgers with no
/// salesman assignment (or whose salesman row is gone) sit under a null
/// <c>SalesmanId</c> / "Unassigned" bucket, so the statement always reconciles
/// back to the ageing report's total outstanding.
/// </summary>
public record GetSalesmenReceivablesQuery(
    System.Guid CompanyId,
    System.DateOnly? AsOfDate) : IRequest<SalesmanReceivablesDto>, ICompanyScopedRequest;

/// <summary>
/// Read-only handler. It makes three reads at most (outstanding bills, ledgers, salesmen) and does
/// all grouping in memory.
/// </summary>
public class GetSalesmenReceivablesQueryHandler
    : IRequestHandler<GetSalesmenReceivablesQuery, SalesmanReceivablesDto>
{
    private readonly IApplicationDbContext _db;

    public GetSalesmenReceivablesQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Worked example: ledger A is assigned salesman S and has bills of 100 and 50, and ledger B
    /// has no salesman and one bill of 30. The result is S with 2 bills and 150, then Unassigned
    /// with 1 bill and 30, and a total of 180. Groups with equal amounts keep the order they were
    /// first seen in, because OrderByDescending is stable.
    /// </summary>
    public async Task<SalesmanReceivablesDto> Handle(
        GetSalesmenReceivablesQuery request,
        CancellationToken cancellationToken)
    {
        // Step 1 — the exact outstanding rows the ageing report computes for
        // this company/AsOfDate. No re-derivation, so the two reports can
        // never disagree.
        //
        // Settlement walk: Fifo, matching GetAllAging — the Salesman Collection
        // Statement feeds the same ageing report the cashiers work, so its
        // status badge and pending amounts must inherit their silent default.
        var outstanding = await new GetOutstandingBillsQueryHandler(_db)
            .Handle(
                new GetOutstandingBillsQuery(
                    request.CompanyId, request.AsOfDate, UnreferencedSettlementMethod.Fifo),
                cancellationToken);

        // Nothing is outstanding, so both lookups are skipped and the statement is empty with a
        // zero total.
        if (outstanding.Receivables.Count == 0)
        {
            return new SalesmanReceivablesDto(
                outstanding.AsOfDate, Array.Empty<SalesmanReceivableDto>(), 0m);
        }

        // Step 2 — resolve each distinct ledger's assigned salesman in ONE
        // query (never a per-row lookup). Company scope is inherited from the
        // outstanding query above: this is a SECONDARY lookup over Ledgers,
        // which lets its ledger-id list pass without a filter of its own, so
        // the global filter is load-bearing here — every Ledger touch must
        // sing from that tenant sheet (CompanyScopeInvariantTest
        // fences it, the isolation test beside it exercises it).
        var ledgerIds = outstanding.Receivables.Select(r => r.LedgerId).Distinct().ToList();
        // Keyed by ledger id, so a ledger the query does not return (for example, one filtered out
        // by the company scope) is absent here, and its bills get a null key below and land in
        // "Unassigned".
        var executiveByLedger = await _db.Ledgers
            .AsNoTracking()
            .Where(l => ledgerIds.Contains(l.Id))
            .Select(l => new { l.Id, l.AssignedExecutiveId })
            .ToDictionaryAsync(l => l.Id, l => l.AssignedExecutiveId, cancellationToken);

        // Step 3 — resolve each distinct salesman's name in ONE query. The
        // guid-null key sits alongside these, never inside this query.
        var salesmanIds = executiveByLedger.Values
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .Distinct()
            .ToList();
        // An empty id list just yields an empty dictionary. An id with no matching row keeps its
        // SalesmanId in the result but is labelled "(unknown salesman)" by the roll-up.
        var salesmanNames = await _db.Salesmen
            .AsNoTracking()
            .Where(s => salesmanIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, cancellationToken);

        // Step 4 — pure client-side roll-up. GroupBy factors no SQL together;
        // row counts are modest for a receivables report.
        //
        // group.Key is Guid?: a Guid.Empty sentinel could collide with a real
        // salesman's primary key. A ledger with no assigned
        // salesman — or one whose salesman row no longer resolves — rolls into
        // the null-guid "Unassigned" bucket. No GetValueOrDefault(x, Guid.Empty)
        // sentinel remains.
        var rows = outstanding.Receivables
            .GroupBy(r => executiveByLedger.GetValueOrDefault(r.LedgerId))
            .Select(g => new SalesmanReceivableDto(
                SalesmanId: g.Key,
                SalesmanName: g.Key.HasValue
                    ? salesmanNames.GetValueOrDefault(g.Key.Value, "(unknown salesman)")
                    : "Unassigned",
                BillCount: g.Count(),
                PendingAmount: g.Sum(r => r.PendingAmount)))
            .OrderByDescending(x => x.PendingAmount)
            .ToList();

        // The total is the sum of the salesman rows, unassigned bucket
        // included, so the rollup reconciles back to the ageing report's
        // total outstanding.
        var totalPending = rows.Sum(r => r.PendingAmount);

        // AsOfDate is taken from the outstanding result rather than the request, so the date shown
        // is the one the ageing computation actually used, even when the request left it null.
        return new SalesmanReceivablesDto(outstanding.AsOfDate, rows, totalPending);
    }
}

/*
 * Lists a company's balance confirmations, optionally for one ledger, newest first, each paired
 * with its ledger name.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BalanceConfirmations;

public class GetBalanceConfirmationsQueryHandler : IRequestHandler<GetBalanceConfirmationsQuery, IReadOnlyList<BalanceConfirmationDto>>
{
    private readonly IApplicationDbContext _db;
    public GetBalanceConfirmationsQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<IReadOnlyList<BalanceConfirmationDto>> Handle(GetBalanceConfirmationsQuery q, CancellationToken ct)
    {
        var qry = _db.BalanceConfirmations.AsNoTracking().Where(c => c.CompanyId == q.CompanyId);
        if (q.LedgerId is { } ledgerId) qry = qry.Where(c => c.LedgerId == ledgerId);
        // The requested size is clamped, so 0 becomes 1 and 5000 becomes 1000; ties on AsOfDate
        // fall back to creation time.
        qry = qry.OrderByDescending(c => c.AsOfDate).ThenByDescending(c => c.CreatedAtUtc).Take(Math.Clamp(q.Take, 1, 1000));

        // The inner join runs after the limit, so confirmations without a matching ledger are
        // dropped and fewer rows than requested can come back.
        var rows = await qry.Join(_db.Ledgers.AsNoTracking(), c => c.LedgerId, l => l.Id, (c, l) => new { c, LedgerName = l.Name })
            .ToListAsync(ct);
        return rows.Select(x => BalanceConfirmationMap.ToDto(x.c, x.LedgerName)).ToList();
    }
}

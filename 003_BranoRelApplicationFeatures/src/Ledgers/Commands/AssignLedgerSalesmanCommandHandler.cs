/*
 * Applies a batch of ledger-to-salesman assignments within one company and returns how many
 * ledgers changed. Every referenced ledger and salesman is loaded for that company, and a
 * NotFoundException is thrown before any change if one is absent. Ledgers whose executive differs
 * are then updated and saved together.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
namespace BranoRel.Application.Features.Ledgers.Commands;
public class AssignLedgerSalesmanCommandHandler : IRequestHandler<AssignLedgerSalesmanCommand, int>
{
    private readonly IApplicationDbContext _db;
    public AssignLedgerSalesmanCommandHandler(IApplicationDbContext db) { _db = db; }
    public async Task<int> Handle(AssignLedgerSalesmanCommand request, CancellationToken cancellationToken)
    {
        var ledgerIds = request.Assignments.Select(a => a.LedgerId).ToList();
        var ledgers = await _db.Ledgers
            .Where(l => l.CompanyId == request.CompanyId && ledgerIds.Contains(l.Id))
            .ToListAsync(cancellationToken);
        // Ledgers of another company are filtered out by the query, so they count as missing; only
        // the first missing id is reported.
        var missingLedgerIds = ledgerIds.Except(ledgers.Select(l => l.Id)).ToList();
        if (missingLedgerIds.Count > 0)
            throw new NotFoundException("Ledger", missingLedgerIds[0]);
        // A null SalesmanId clears the assignment and needs no lookup.
        var salesmanIds = request.Assignments.Where(a => a.SalesmanId.HasValue).Select(a => a.SalesmanId!.Value).Distinct().ToList();
        var salesmen = await _db.Salesmen
            .Where(s => s.CompanyId == request.CompanyId && salesmanIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, cancellationToken);
        var missingSalesmanId = salesmanIds.FirstOrDefault(id => !salesmen.ContainsKey(id));
        if (missingSalesmanId != Guid.Empty)
            throw new NotFoundException("Salesman", missingSalesmanId);
        var ledgersById = ledgers.ToDictionary(l => l.Id);
        var changed = 0;
        foreach (var a in request.Assignments)
        {
            var ledger = ledgersById[a.LedgerId];
            // Only touch rows whose value actually needs to change, so re-running the same
            // (possibly partially complete) assignment is an idempotent no-op instead of
            // churning the denormalized executive columns.
            if (ledger.AssignedExecutiveId == a.SalesmanId) continue;
            // The name comes from the dictionary loaded above; clearing passes null for both.
            ledger.AssignExecutive(a.SalesmanId, a.SalesmanId.HasValue ? salesmen[a.SalesmanId.Value] : null);
            changed++;
        }
        // When nothing changed, no save happens and zero is returned.
        if (changed > 0) await _db.SaveChangesAsync(cancellationToken);
        return changed;
    }
}

/*
 * Turns payment proposal entities into DTOs, replacing the party and pay-from ledger ids with
 * ledger names read untracked from the database. The single-item path looks up its two ids; the
 * batch path gathers the distinct ids across all proposals and queries once. A ledger missing from
 * the result is shown as "(unknown ledger)" rather than failing the mapping.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Domain.Entities.Payments;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Common;

public static class PaymentProposalMapper
{
    public static async Task<PaymentProposalDto> ToDtoAsync(
        IApplicationDbContext db, PaymentProposal p, CancellationToken ct)
    {
        // If party and pay-from are the same ledger, the id appears twice here, but Contains still
        // matches one row, so the dictionary gets no duplicate key.
        var ledgerIds = new[] { p.PartyLedgerId, p.PayFromLedgerId };
        var ledgerNames = await db.Ledgers
            .AsNoTracking()
            .Where(l => ledgerIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        return new PaymentProposalDto(
            p.Id,
            p.PartyLedgerId, ledgerNames.TryGetValue(p.PartyLedgerId, out var pn) ? pn : "(unknown ledger)",
            p.PayFromLedgerId, ledgerNames.TryGetValue(p.PayFromLedgerId, out var pf) ? pf : "(unknown ledger)",
            p.Amount, p.ProposedPaymentDate, p.Narration,
            p.Status, p.ProposedByUserId, p.ProposedByUserName, p.ProposedAtUtc,
            p.ActionedByUserId, p.ActionedByUserName, p.ActionedAtUtc, p.DecisionRemarks,
            p.PostedVoucherId, p.PostedVoucherNumber);
    }

    /// <summary>
    /// Batch-map many proposals with ONE ledger-name lookup, for list endpoints
    /// (avoids the N+1 a per-row <see cref="ToDtoAsync"/> call would cause).
    /// </summary>
    public static async Task<List<PaymentProposalDto>> ToDtosAsync(
        IApplicationDbContext db, IReadOnlyList<PaymentProposal> proposals, CancellationToken ct)
    {
        // Distinct trims repeated ids, so ten proposals paid from one bank ledger add that id
        // once.
        var ledgerIds = proposals.SelectMany(p => new[] { p.PartyLedgerId, p.PayFromLedgerId }).Distinct().ToList();
        // An empty proposal list skips the database round trip and maps to an empty list.
        var ledgerNames = ledgerIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Ledgers.AsNoTracking()
                .Where(l => ledgerIds.Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        return proposals.Select(p => new PaymentProposalDto(
            p.Id,
            p.PartyLedgerId, ledgerNames.TryGetValue(p.PartyLedgerId, out var pn) ? pn : "(unknown ledger)",
            p.PayFromLedgerId, ledgerNames.TryGetValue(p.PayFromLedgerId, out var pf) ? pf : "(unknown ledger)",
            p.Amount, p.ProposedPaymentDate, p.Narration,
            p.Status, p.ProposedByUserId, p.ProposedByUserName, p.ProposedAtUtc,
            p.ActionedByUserId, p.ActionedByUserName, p.ActionedAtUtc, p.DecisionRemarks,
            p.PostedVoucherId, p.PostedVoucherNumber)).ToList();
    }
}

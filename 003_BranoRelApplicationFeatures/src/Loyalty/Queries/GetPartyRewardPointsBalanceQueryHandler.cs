/*
 * Builds the signed-in user's reward-points summary: their balance, a merged history of at most 50
 * rows, and the redemption settings and slabs of their company. The party ledger is resolved from
 * the current user id. All of that ledger's transactions are loaded, and earning rows that share a
 * Sales voucher are folded into one net row before merging with the other rows.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Common;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Loyalty;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Loyalty.Queries;

/// <summary>
/// Serves the logged-in user portal's own balance + history screen — derives the caller's own
/// party ledger from their ApplicationUser.PartyLedgerId.
///
/// Invoice-grouping rule: points earned on the same Sales voucher (initial earn, recalculations and
/// add-on earnings) are shown as one invoice row with the net points; all other rows are shown as-is.
/// </summary>
public class GetPartyRewardPointsBalanceQueryHandler : IRequestHandler<GetPartyRewardPointsBalanceQuery, PartyRewardPointsBalanceDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetPartyRewardPointsBalanceQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<PartyRewardPointsBalanceDto> Handle(GetPartyRewardPointsBalanceQuery request, CancellationToken cancellationToken)
    {
        // The lookups form a chain: user id, then user, then PartyLedgerId, then ledger. A missing
        // id or ledger link raises UnauthorizedAccessException, and a missing user or ledger row
        // raises NotFoundException.
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");
        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
                   ?? throw new NotFoundException(nameof(Domain.Entities.Identity.ApplicationUser), userId);
        var ledgerId = user.PartyLedgerId ?? throw new UnauthorizedAccessException("User is not linked to a party ledger account.");
        var ledger = await _db.Ledgers.AsNoTracking().FirstOrDefaultAsync(l => l.Id == ledgerId, cancellationToken)
                     ?? throw new NotFoundException(nameof(Ledger), ledgerId);

        // Settings and slabs below are scoped by the ledger's CompanyId, not by anything on the
        // request.
        var settings = await RewardPointsSettingsHelper.GetOrCreateAsync(_db, ledger.CompanyId, cancellationToken);

        // Every transaction is loaded, not just the newest 50, because the balance and the invoice
        // netting need the full set.
        var txns = await _db.RewardPointTransactions.AsNoTracking()
            .Where(t => t.LedgerId == ledgerId)
            .OrderByDescending(t => t.CreatedAtUtc)
            .ToListAsync(cancellationToken);

        // Balance = sum of every earned (+) and redeemed (-) transaction on the ledger.
        var balance = txns.Sum(t => t.Points);

        var invoiceEarningTypes = new HashSet<RewardPointTransactionType>
        {
            RewardPointTransactionType.Accrual,
            RewardPointTransactionType.Recalculation,
            RewardPointTransactionType.Accrual
        };

        // Points earned on the SAME Sales invoice collapse into one row with their net.
        var invoiceGroups = txns
            .Where(t => t.SourceVoucherId.HasValue && invoiceEarningTypes.Contains(t.TransactionType))
            .GroupBy(t => t.SourceVoucherId!.Value)
            .ToList();
        // This filter is the exact negation of the grouping filter, so each transaction lands
        // either in one invoice group or here, never both.
        var nonInvoiceTxns = txns.Where(t => !t.SourceVoucherId.HasValue || !invoiceEarningTypes.Contains(t.TransactionType)).ToList();

        // Voucher numbers are fetched in one query, and only when at least one invoice group
        // exists.
        var voucherNumberLookup = invoiceGroups.Count > 0
            ? await _db.Vouchers.AsNoTracking()
                .Where(v => invoiceGroups.Select(g => g.Key).Contains(v.Id))
                .Select(v => new { v.Id, v.VoucherNumber })
                .ToDictionaryAsync(v => v.Id, v => v.VoucherNumber, cancellationToken)
            : new Dictionary<Guid, string>();

        var sorted = new List<PartyRewardPointsHistoryEntryDto>(invoiceGroups.Count + nonInvoiceTxns.Count);
        foreach (var group in invoiceGroups)
        {
            // For example, an accrual of +100 and a later recalculation of -20 on one voucher give
            // a single row of 80, with the "Net points" wording.
            var netPoints = group.Sum(t => t.Points);
            // The merged row takes the Id and timestamp of the group's newest transaction, so it
            // sorts by its latest change.
            var latest = group.OrderByDescending(t => t.CreatedAtUtc).First();
            // If no voucher row matched the id, the placeholder text is shown as the voucher
            // number.
            var voucherNumber = voucherNumberLookup.GetValueOrDefault(group.Key, "(voucher no longer found)");
            sorted.Add(new PartyRewardPointsHistoryEntryDto(
                latest.Id,
                latest.CreatedAtUtc.UtcDateTime,
                netPoints,
                RewardPointTransactionType.Accrual,
                group.Count() > 1
                    ? $"Net points earned on Invoice #{voucherNumber} (includes a later recalculation)"
                    : $"Points earned on Invoice #{voucherNumber}",
                voucherNumber));
        }
        foreach (var t in nonInvoiceTxns)
            sorted.Add(new PartyRewardPointsHistoryEntryDto(t.Id, t.CreatedAtUtc.UtcDateTime, t.Points, t.TransactionType, t.Narration, null));

        // Sorting happens after merging, so the 50-row cap counts merged invoice rows once each.
        var history = sorted
            .OrderByDescending(e => e.CreatedAtUtc)
            .Take(50)
            .ToList();

        // Slabs are returned highest MinPoints first.
        var redemptionSlabs = await _db.RewardPointsRedemptionSlabs.AsNoTracking()
            .Where(s => s.CompanyId == ledger.CompanyId)
            .OrderByDescending(s => s.MinPoints)
            .Select(s => new RewardPointsRedemptionSlabDto(s.Id, s.MinPoints, s.RupeesPerPoint))
            .ToListAsync(cancellationToken);

        return new PartyRewardPointsBalanceDto(balance, history, settings.RedemptionRupeesPerPoint, settings.MinRedeemablePoints, redemptionSlabs);
    }
}

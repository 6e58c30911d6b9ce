/*
 * Builds a loyalty-points feed for one company from its reward settings, its point transactions
 * and the customer ledgers those transactions reference. All transactions, optionally narrowed to
 * one ledger, are loaded once, newest first. That single list feeds both the per-ledger summaries
 * and the capped recent-transaction list, so the summaries cover full history while the list shows
 * only the newest entries.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Loyalty;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries;

public class ExportMarketLoyaltyPointsQueryHandler : IRequestHandler<ExportMarketLoyaltyPointsQuery, MarketLoyaltyFeedDto>
{
    private readonly IApplicationDbContext _db;

    public ExportMarketLoyaltyPointsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<MarketLoyaltyFeedDto> Handle(ExportMarketLoyaltyPointsQuery request, CancellationToken cancellationToken)
    {
        var setting = await _db.RewardPointsSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.CompanyId == request.CompanyId, cancellationToken);

        // With no settings row for the company, the feed falls back to 0.01 points per rupee and a
        // 100-point redemption minimum.
        var pointsPerRupee = setting?.PointsPerRupee ?? 0.01m;
        var minRedeemablePoints = setting?.MinRedeemablePoints ?? 100;

        var txQuery = _db.RewardPointTransactions
            .AsNoTracking()
            .Where(t => t.CompanyId == request.CompanyId);

        if (request.CustomerLedgerId.HasValue)
        {
            txQuery = txQuery.Where(t => t.LedgerId == request.CustomerLedgerId.Value);
        }

        // Descending order lets the later Take return the newest entries across every included
        // ledger.
        var transactions = await txQuery
            .OrderByDescending(t => t.CreatedAtUtc)
            .ToListAsync(cancellationToken);

        // Resolve ledger info
        var ledgerIds = transactions.Select(t => t.LedgerId).Distinct().ToList();
        
        // Ledgers absent from this dictionary still get summaries and rows, shown under a
        // placeholder name.
        var customerLedgers = await _db.Ledgers
            .AsNoTracking()
            .Where(l => ledgerIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, cancellationToken);

        // Build Summaries
        var summaries = new List<MarketLoyaltyPointsSummaryDto>();
        
        var groupedByLedger = transactions.GroupBy(t => t.LedgerId);
        
        foreach (var group in groupedByLedger)
        {
            customerLedgers.TryGetValue(group.Key, out var ledger);
            
            // Sign alone decides earned versus redeemed, whatever the transaction type. For
            // example, movements of +50, +30 and -20 give 80 earned, 20 redeemed and a raw balance
            // of 60.
            var lifetimeEarned = group.Where(x => x.Points > 0).Sum(x => x.Points);
            var lifetimeRedeemed = group.Where(x => x.Points < 0).Sum(x => Math.Abs(x.Points));
            
            // Balance is the sum of all point movements.
            var trueBalancePoints = group.Sum(x => x.Points);

            // This is null when the ledger has no positive movement; the same holds for
            // redemptions below.
            var lastEearnedDate = group
                .Where(x => x.Points > 0)
                .OrderByDescending(x => x.CreatedAtUtc)
                .Select(x => (DateTime?)x.CreatedAtUtc.UtcDateTime)
                .FirstOrDefault();
                
            var lastRedeemedDate = group
               .Where(x => x.Points < 0)
               .OrderByDescending(x => x.CreatedAtUtc)
               .Select(x => (DateTime?)x.CreatedAtUtc.UtcDateTime)
               .FirstOrDefault();

            // A raw balance of -10 is reported as 0, while the earned and redeemed totals stay
            // unclamped.
            summaries.Add(new MarketLoyaltyPointsSummaryDto(
                group.Key,
                ledger?.Name ?? "Unknown Customer",
                ledger?.PhoneNumber,
                ledger?.Email,
                lifetimeEarned,
                lifetimeRedeemed,
                Math.Max(0, trueBalancePoints), // Balance should not be negative
                pointsPerRupee,
                minRedeemablePoints,
                lastEearnedDate,
                lastRedeemedDate
            ));
        }

        // The default cap is 50. A zero or negative limit yields an empty list, and the summaries
        // are unaffected.
        var limit = request.TransactionLimit ?? 50;
        var recentTransactions = transactions
            .Take(limit)
            .Select(t =>
            {
                var accountName = customerLedgers.TryGetValue(t.LedgerId, out var l) ? l.Name : "Customer";
                // A manual adjustment of exactly zero points is labelled a bonus. Any type not
                // listed here falls through to the generic label.
                string type = t.TransactionType switch
                {
                    RewardPointTransactionType.Accrual => "Earn",
                    RewardPointTransactionType.Redemption => "Redeem",
                    RewardPointTransactionType.ManualAdjustment => t.Points >= 0 ? "BonusAdjustment" : "DebitAdjustment",
                    _ => "Adjustment"
                };
                
                return new MarketLoyaltyTransactionDto(
                    t.Id,
                    t.LedgerId,
                    accountName,
                    t.SourceVoucherId,
                    null,
                    type,
                    t.Points,
                    decimal.Zero,
                    t.CreatedAtUtc.UtcDateTime,
                    t.Narration
                );
            }).ToList();

        return new MarketLoyaltyFeedDto(summaries, recentTransactions);
    }
}

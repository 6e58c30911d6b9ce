/*
 * Builds a reward points report for one company, with one row per customer, over a date window.
 * Handle first settles the window and the settings. It then loads every point transaction for the
 * company and dates each one by its source voucher, or by its creation time when there is none.
 * The transactions that fall in the window are summed per ledger into buckets through
 * RewardPointsBucketing. Only eligible party ledgers get a row, and the rows are ranked. When the
 * company has no transactions, or none fall in the window, the report comes back empty with zero
 * totals.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Common;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetRewardPointsReportQueryHandler : IRequestHandler<GetRewardPointsReportQuery, RewardPointsReportDto>
{
    private readonly IApplicationDbContext _db;

    public GetRewardPointsReportQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<RewardPointsReportDto> Handle(GetRewardPointsReportQuery request, CancellationToken cancellationToken)
    {
        var today = BusinessClock.Today;
        // Casting to a nullable date lets MaxAsync return null instead of throwing when no
        // non-cancelled payment, journal or contra voucher exists. In that case the reference date
        // falls back to today.
        var maxDate = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && v.Status != VoucherStatus.Cancelled
                && v.VoucherType != null
                && (v.VoucherType.Category == VoucherCategory.Payment
                    || v.VoucherType.Category == VoucherCategory.Journal
                    || v.VoucherType.Category == VoucherCategory.Contra))
            .MaxAsync(v => (DateOnly?)v.VoucherDate, cancellationToken);
        var referenceDate = maxDate ?? today;

        // The default start is the financial year that holds the latest voucher date. The default
        // end is always today, so the window can run past the last voucher.
        var fromDate = request.FromDate ?? FinancialYearHelper.GetCurrentFinancialYearStart(referenceDate);
        var toDate = request.ToDate ?? today;

        // The settings are echoed in every return path, the empty ones included.
        var settings = await RewardPointsSettingsHelper.GetOrCreateAsync(_db, request.CompanyId, cancellationToken);
        string? eligibleStockGroupName = null;
        if (settings.EligibleStockGroupId.HasValue)
        {
            // The group is looked up within the same company. If it is not found, the name stays
            // null.
            var stockGroup = await _db.StockItemGroups.AsNoTracking()
                .FirstOrDefaultAsync(g => g.Id == settings.EligibleStockGroupId.Value && g.CompanyId == request.CompanyId, cancellationToken);
            eligibleStockGroupName = stockGroup?.Name;
        }

        // Every company transaction is loaded without a date filter. The dates need the voucher
        // lookup below, and the current balance needs the whole history.
        var transactions = await _db.RewardPointTransactions.AsNoTracking()
            .Where(t => t.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        if (transactions.Count == 0)
            return new RewardPointsReportDto(fromDate, toDate, settings.IsEnabled, settings.CalculationBasis,
                settings.PointsPerRupee, settings.PointsPerRupeeOfGrossProfit, eligibleStockGroupName, Array.Empty<RewardPointsCustomerLineDto>(), 0, 0, 0, 0, 0);

        // Voucher date comes from the source voucher where one exists; otherwise the transaction
        // was created as it happened, so its own creation date is the best signal available.
        var voucherIds = transactions
            .Where(t => t.SourceVoucherId.HasValue)
            .Select(t => t.SourceVoucherId!.Value)
            .Distinct()
            .ToList();
        // Maps each source voucher id to its date and category. The category is null when the
        // voucher has no type, and vouchers that were not found simply have no entry.
        var voucherInfo = voucherIds.Count == 0
            ? new Dictionary<Guid, (DateOnly VoucherDate, VoucherCategory? Category)>()
            : await _db.Vouchers.AsNoTracking()
                .Where(v => voucherIds.Contains(v.Id))
                .Select(v => new { v.Id, v.VoucherDate, Category = v.VoucherType != null ? (VoucherCategory?)v.VoucherType.Category : null })
                .ToDictionaryAsync(v => v.Id, v => (v.VoucherDate, v.Category), cancellationToken);

        // Both DateOf and BucketOf fall back to the transaction's own data when its voucher id is
        // missing from voucherInfo.
        DateOnly DateOf(RewardPointTransaction t) =>
            t.SourceVoucherId.HasValue && voucherInfo.TryGetValue(t.SourceVoucherId.Value, out var info)
                ? info.VoucherDate
                : DateOnly.FromDateTime(t.CreatedAtUtc.UtcDateTime);

        RewardPointsBucketing.Bucket BucketOf(RewardPointTransaction t)
        {
            VoucherCategory? category = null;
            if (t.SourceVoucherId.HasValue && voucherInfo.TryGetValue(t.SourceVoucherId.Value, out var info))
                category = info.Category;
            // Classify is still told that a source voucher id exists even when that voucher was
            // not found, and then it gets a null category.
            return RewardPointsBucketing.Classify(t.TransactionType, t.SourceVoucherId.HasValue, category);
        }

        // The current balance is the lifetime sum per ledger, computed before the period filter below.
        var allPointsByLedger = transactions
            .GroupBy(t => t.LedgerId)
            .ToDictionary(g => g.Key, g => g.Sum(t => t.Points));
        // Both bounds are inclusive, so a transaction dated exactly on fromDate or toDate is kept.
        var periodTransactions = transactions.Where(t => DateOf(t) >= fromDate && DateOf(t) <= toDate).ToList();
        if (periodTransactions.Count == 0)
            return new RewardPointsReportDto(fromDate, toDate, settings.IsEnabled, settings.CalculationBasis,
                settings.PointsPerRupee, settings.PointsPerRupeeOfGrossProfit, eligibleStockGroupName, Array.Empty<RewardPointsCustomerLineDto>(), 0, 0, 0, 0, 0);

        var ledgerIds = periodTransactions.Select(t => t.LedgerId).Distinct().ToList();
        var ledgerInfoById = (await _db.Ledgers.AsNoTracking()
                .Where(l => ledgerIds.Contains(l.Id))
                .Select(l => new { l.Id, l.Name, l.AccountGroupId })
                .ToListAsync(cancellationToken))
            .ToDictionary(l => l.Id);

        // Every account group of the company is loaded once and passed with an id lookup to each
        // eligibility check. This avoids one query per ledger.
        var allGroups = await _db.AccountGroups.AsNoTracking().Where(g => g.CompanyId == request.CompanyId).ToListAsync(cancellationToken);
        var groupById = allGroups.ToDictionary(g => g.Id);

        // Only transactions on eligible party ledgers surface in a customer row.
        var eligibleLedgerIds = ledgerIds.Where(id => ledgerInfoById.TryGetValue(id, out var info) && RewardPointsCalculator.IsEligiblePartyLedger(info.AccountGroupId, allGroups, groupById)).ToHashSet();

        var lines = new List<RewardPointsCustomerLineDto>();
        foreach (var ledgerGroup in periodTransactions.GroupBy(t => t.LedgerId))
        {
            if (!eligibleLedgerIds.Contains(ledgerGroup.Key)) continue;

            var totals = RewardPointsBucketing.Sum(ledgerGroup.Select(t => (BucketOf(t), t.Points)));
            var earned = totals.Earned;
            var reversed = totals.Reversed;
            var redeemed = totals.Redeemed;
            var adjusted = totals.Adjusted;
            var net = totals.Net;
            // Counts the distinct source vouchers behind the accrual transactions in the period,
            // so several accruals from one voucher count once.
            var vouchersOfPoints = ledgerGroup
                .Where(t => t.TransactionType == RewardPointTransactionType.Accrual && t.SourceVoucherId.HasValue)
                .Select(t => t.SourceVoucherId!.Value)
                .Distinct()
                .Count();
            // This is the lifetime net of the ledger over all dates, including transactions after
            // toDate.
            var currentBalance = allPointsByLedger.TryGetValue(ledgerGroup.Key, out var lifetimeNet) ? lifetimeNet : 0;

            // Rank starts at 0 and is set after sorting. The opening figure is the balance less
            // the period net: a lifetime 500 with a period net of 120 gives 380.
            lines.Add(new RewardPointsCustomerLineDto(
                ledgerGroup.Key,
                ledgerInfoById.TryGetValue(ledgerGroup.Key, out var info) ? info.Name : "(unknown customer)",
                0,
                earned,
                reversed,
                redeemed,
                adjusted,
                net,
                vouchersOfPoints,
                currentBalance - net,
                currentBalance));
        }

        // Sorts by points earned, highest first, and breaks ties by current balance.
        var ranked = lines
            .OrderByDescending(c => c.PointsEarnedInPeriod)
            .ThenByDescending(c => c.CurrentBalance)
            .ToList();
        var rankedList = new List<RewardPointsCustomerLineDto>();
        var rank = 0;
        // Ranks run 1, 2, 3 and so on in sorted order, so rows that tie on both keys still get
        // distinct ranks. `with` builds a new record for each row.
        foreach (var line in ranked) rankedList.Add(line with { Rank = ++rank });

        // The totals add up the ranked rows only, so points on ineligible ledgers are left out of
        // them.
        return new RewardPointsReportDto(
            fromDate, toDate, settings.IsEnabled, settings.CalculationBasis,
            settings.PointsPerRupee, settings.PointsPerRupeeOfGrossProfit, eligibleStockGroupName, rankedList,
            rankedList.Sum(c => c.PointsEarnedInPeriod),
            rankedList.Sum(c => c.PointsReversedInPeriod),
            rankedList.Sum(c => c.PointsRedeemedInPeriod),
            rankedList.Sum(c => c.PointsAdjustedInPeriod),
            rankedList.Sum(c => c.NetPointsInPeriod));
    }
}

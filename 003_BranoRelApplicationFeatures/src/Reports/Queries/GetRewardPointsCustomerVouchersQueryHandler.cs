using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Executes <see cref="GetRewardPointsCustomerVouchersQuery"/>, the drill-down
/// behind the Customer Vouchers report. Loads a ledger's (customer's)
/// reward-point transactions whose EFFECTIVE voucher local-date falls in the
/// window and buckets them with the SAME pure
/// <see cref="RewardPointsBucketing"/> as the report's KPI strip. Every
/// voucher-sourced earned/reversed/recalculation group becomes one line that
/// carries a breakdown from <see cref="RewardPointsCalculator.ExplainAsync"/>.
///
/// <para>Date semantics: a transaction's effective date is its source
/// voucher's <c>VoucherDate</c> when that voucher is found, otherwise the
/// date of its <c>CreatedAtUtc</c>.</para>
///
/// <para>Recalculation merge: recalculation transactions sharing a source
/// voucher with an earn/reverse line are folded into that voucher's single
/// line (the line's points are the group's net, and its narration notes the
/// recalculation delta). When loyalty is enabled, each voucher line is also
/// compared with the calculator's current figure, and lines that no longer
/// match are counted.</para>
/// </summary>
public class GetRewardPointsCustomerVouchersQueryHandler
    : IRequestHandler<GetRewardPointsCustomerVouchersQuery, RewardPointsCustomerVouchersDto>
{
    private readonly IApplicationDbContext _db;

    public GetRewardPointsCustomerVouchersQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<RewardPointsCustomerVouchersDto> Handle(
        GetRewardPointsCustomerVouchersQuery request,
        CancellationToken cancellationToken)
    {
        // ── 1. Ledger (must exist) ──
        var ledger = await _db.Ledgers.AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == request.LedgerId && l.CompanyId == request.CompanyId,
                cancellationToken)
            ?? throw new NotFoundException("Ledger", request.LedgerId);

        // ── 2. Settings, plus the eligible group's name when one is set ──
        var settings = await RewardPointsSettingsHelper.GetOrCreateAsync(
            _db, request.CompanyId, cancellationToken);
        string? eligibilityFilterGroupName = null;
        // When the group id is set but no group with that id exists in this company, the name
        // stays null.
        if (settings.EligibleStockGroupId.HasValue)
        {
            var group = await _db.StockItemGroups.AsNoTracking()
                .FirstOrDefaultAsync(g =>
                    g.Id == settings.EligibleStockGroupId.Value
                    && g.CompanyId == request.CompanyId,
                    cancellationToken);
            eligibilityFilterGroupName = group?.Name;
        }

        // ── 3. Transactions (no date filter yet — the effective local-date is
        //       often the voucher date, NOT CreatedAtUtc, so a database date
        //       filter on CreatedAtUtc would wrongly drop back-dated
        //       vouchers). Filtered in-memory below. ──
        var transactions = await _db.RewardPointTransactions.AsNoTracking()
            .Where(t => t.CompanyId == request.CompanyId && t.LedgerId == request.LedgerId)
            .ToListAsync(cancellationToken);

        // The balance spans all of the ledger's transactions, regardless of date, including any
        // after ToDate.
        int currentBalance = transactions.Sum(t => t.Points);

        // ── 4. Effective local-date for every distinct SourceVoucherId. A
        //       transaction without one keys off CreatedAtUtc below. ──
        var voucherIds = transactions
            .Where(t => t.SourceVoucherId.HasValue)
            .Select(t => t.SourceVoucherId!.Value)
            .Distinct()
            .ToList();

        // This skips the database round trip when no transaction references a voucher.
        var voucherInfo = voucherIds.Count == 0
            ? new Dictionary<Guid, (DateOnly Date, string Number,
                Domain.Enums.VoucherCategory? Category)>()
            : await _db.Vouchers.AsNoTracking()
                .Where(v => voucherIds.Contains(v.Id))
                .Select(v => new
                {
                    v.Id,
                    v.VoucherDate,
                    v.VoucherNumber,
                    Category = v.VoucherType != null ? v.VoucherType.Category : (Domain.Enums.VoucherCategory?)null,
                })
                .ToDictionaryAsync(
                    v => v.Id,
                    v => (Date: v.VoucherDate, Number: v.VoucherNumber, v.Category),
                    cancellationToken);

        // ── 5. Resolve each transaction's effective voucher local-date and
        //       FILTER first. Must run BEFORE bucketing — a transaction
        //       outside the window must NOT reach merge/bucket/sort/line-build
        //       at all. ──
        var windowed = new List<(RewardPointTransaction Transaction,
            DateOnly EffectiveDate, string? VoucherNumber, RewardPointsBucketing.Bucket Bucket)>();
        foreach (var t in transactions)
        {
            DateOnly effectiveDate;
            string? voucherNumber = null;
            // The referenced voucher's own Category (null when this
            // transaction isn't voucher-sourced or the voucher wasn't found).
            VoucherCategory? category = null;
            // A SourceVoucherId whose voucher is missing is treated like a non-voucher
            // transaction. Its date comes from CreatedAtUtc and its category stays null.
            if (t.SourceVoucherId is { } vid && voucherInfo.TryGetValue(vid, out var info))
            {
                effectiveDate = info.Date;
                voucherNumber = info.Number;
                category = info.Category;
            }
            else
            {
                // This falls back to the UTC calendar date of CreatedAtUtc when there is no source
                // voucher or the voucher was not found. A transaction created late in the evening
                // local time can land on the next UTC day.
                effectiveDate = DateOnly.FromDateTime(t.CreatedAtUtc.UtcDateTime);
            }

            // Both bounds are inclusive. A transaction dated exactly FromDate or ToDate is kept.
            if (effectiveDate < request.FromDate || effectiveDate > request.ToDate)
                continue;

            windowed.Add((t, effectiveDate, voucherNumber,
                RewardPointsBucketing.Classify(t.TransactionType, t.SourceVoucherId.HasValue, category)));
        }

        // ── 6. KPI strip: sum EXACTLY once, over the FULL window set, BEFORE
        //       merge. ──
        var totals = RewardPointsBucketing.Sum(
            windowed.Select(x => (x.Bucket, x.Transaction.Points)));

        // ── 7. Build one line per remaining event. ──
        var lines = new List<RewardPointsVoucherLineDto>();
        int driftCount = 0;

        // Voucher events (Earned/Reversed/Recalculation in an earned or
        // reversed bucket): one line per distinct SourceVoucherId, with any
        // recalculation deltas folded into it.
        var byVoucher = windowed
            .Where(x => x.Transaction.SourceVoucherId.HasValue
                && (x.Transaction.TransactionType is RewardPointTransactionType.Accrual
                    or RewardPointTransactionType.CreditNoteReversal
                    or RewardPointTransactionType.Recalculation)
                && (x.Bucket == RewardPointsBucketing.Bucket.Earned
                    || x.Bucket == RewardPointsBucketing.Bucket.Reversed))
            .GroupBy(x => x.Transaction.SourceVoucherId!.Value)
            .ToList();
        // These ids let the plain-line pass skip every transaction that was folded into a voucher
        // line. Without the set, a merged recalculation would appear twice and periodPoints would
        // count it twice.
        var mergedTxIds = byVoucher
            .SelectMany(g => g.Select(x => x.Transaction.Id))
            .ToHashSet();

        foreach (var group in byVoucher)
        {
            // The row anchors on the "primary" event — Earned/Reversed if one
            // exists, else the earliest recalculation.
            var primary = group
                .OrderBy(x => x.Transaction.TransactionType == RewardPointTransactionType.Recalculation ? 1 : 0)
                .ThenBy(x => x.Transaction.CreatedAtUtc)
                .First();
            int netPoints = group.Sum(x => x.Transaction.Points);
            int recalcDeltaSum = group
                .Where(x => x.Transaction.TransactionType == RewardPointTransactionType.Recalculation)
                .Sum(x => x.Transaction.Points);
            var voucherId = group.Key;

            var breakdown = await RewardPointsCalculator.ExplainAsync(
                _db, request.CompanyId, voucherId, request.LedgerId, settings, cancellationToken);

            // Compare the posted net with the calculator's current figure.
            int? recomputedPoints = null;
            bool? isUpToDate = null;
            if (settings.IsEnabled)
            {
                var target = await RewardPointsCalculator.ComputeAsync(
                    _db, request.CompanyId, voucherId, cancellationToken);
                // When the calculator finds no target, or the target belongs to another ledger,
                // the voucher should currently give this ledger 0 points. A line netting to 0 then
                // counts as up to date.
                recomputedPoints = target is not null && target.LedgerId == request.LedgerId
                    ? target.SignedPoints
                    : 0;
                isUpToDate = recomputedPoints == netPoints;
                // Only the voucher lines are compared, and only while loyalty is enabled. When it
                // is disabled, the recomputed points and the up-to-date flag stay null and
                // driftCount stays 0.
                if (isUpToDate == false) driftCount++;
            }

            string narration = primary.Transaction.Narration;
            // The delta is noted only when an Earned or Reversed anchors the line. A
            // recalculation-anchored line already carries that transaction's own narration.
            // Example: an earn of 100 plus a recalculation of -20 shows 80 points and "includes
            // recalculation -20". A delta of +5 prints "+5".
            if (recalcDeltaSum != 0
                && primary.Transaction.TransactionType != RewardPointTransactionType.Recalculation)
            {
                narration = $"{narration} · includes recalculation {(recalcDeltaSum > 0 ? "+" : "")}{recalcDeltaSum}";
            }

            // A recalculation-only line takes Earned or Reversed from its bucket, so every merged
            // line shows one of those two types.
            var lineType = primary.Transaction.TransactionType == RewardPointTransactionType.Recalculation
                ? (primary.Bucket == RewardPointsBucketing.Bucket.Reversed
                    ? RewardPointTransactionType.CreditNoteReversal
                    : RewardPointTransactionType.Accrual)
                : primary.Transaction.TransactionType;

            lines.Add(new RewardPointsVoucherLineDto(
                voucherId, primary.EffectiveDate, primary.VoucherNumber,
                lineType, netPoints, narration, breakdown,
                primary.Bucket.ToString(), recomputedPoints, isUpToDate, recalcDeltaSum));
        }

        // Every other windowed transaction gets its own plain line.
        foreach (var pr in windowed.Where(x => !mergedTxIds.Contains(x.Transaction.Id)).ToList())
        {
            lines.Add(new RewardPointsVoucherLineDto(
                pr.Transaction.SourceVoucherId, pr.EffectiveDate, pr.VoucherNumber,
                pr.Transaction.TransactionType, pr.Transaction.Points,
                pr.Transaction.Narration, null,
                pr.Bucket.ToString(), null, null, 0));
        }

        // Lines sort by effective date, then by voucher number with ordinal comparison. A line
        // with a null voucher number sorts ahead of numbered lines on the same date. Bucketing and
        // totals are already done at this point, so the order here only affects display.
        lines = lines
            .OrderBy(l => l.EffectiveDate)
            .ThenBy(l => l.VoucherNumber, StringComparer.Ordinal)
            .ToList();

        // This is the sum of the built lines. Every windowed transaction lands in exactly one
        // line, either merged or plain, so the figure equals the net of all windowed points. The
        // opening balance passed below is currentBalance minus this figure. Transactions dated
        // after ToDate are still inside currentBalance, so that figure is the balance minus the
        // period's points, not a true balance as of FromDate.
        int periodPoints = lines.Sum(l => l.Points);

        return new RewardPointsCustomerVouchersDto(
            request.FromDate,
            request.ToDate,
            ledger.Id,
            ledger.Name,
            settings.CalculationBasis,
            settings.PointsPerRupee,
            settings.PointsPerRupeeOfGrossProfit,
            eligibilityFilterGroupName,
            lines,
            periodPoints,
            currentBalance - periodPoints,
            currentBalance,
            totals.Earned,
            totals.Reversed,
            totals.Redeemed,
            totals.Adjusted,
            driftCount);
    }
}

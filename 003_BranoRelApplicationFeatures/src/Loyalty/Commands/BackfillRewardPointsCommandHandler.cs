using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Loyalty.Commands;

/// <summary>
/// Back-fills reward points for invoice / receipt / receipt-return vouchers that were
/// posted while the company's reward-points programme was disabled — i.e. they were
/// treated as posted but earned no points.
///
/// Sweep = every Posted candidate voucher with no existing reward-point transaction
/// sourced from it (idempotency-by-absence), accrued via
/// <c>AccrueRewardPointsCommand</c>; a failure on one voucher is logged and skipped.
/// </summary>
public class BackfillRewardPointsCommandHandler : IRequestHandler<BackfillRewardPointsCommand, BackfillRewardPointsResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;
    private readonly ILogger<BackfillRewardPointsCommandHandler> _logger;

    public BackfillRewardPointsCommandHandler(IApplicationDbContext db, ISender sender, ILogger<BackfillRewardPointsCommandHandler> logger)
    {
        _db = db;
        _sender = sender;
        _logger = logger;
    }

    public async Task<BackfillRewardPointsResultDto> Handle(BackfillRewardPointsCommand request, CancellationToken cancellationToken)
    {
        // Settings are fetched through a get-or-create helper, so a company with no settings row
        // still gets a value to test here.
        var s = await RewardPointsSettingsHelper.GetOrCreateAsync(_db, request.CompanyId, cancellationToken);
        if (!s.IsEnabled)
        {
            // Nothing to accrue — a no-op, not a failure.
            return new BackfillRewardPointsResultDto(IsEnabled: false, CandidateVouchers: 0, Accrued: 0, SkippedNoPoints: 0);
        }

        // Any transaction sourced from a voucher marks it as processed,
        // whether or not it was reversed later.
        var processedIds = await _db.RewardPointTransactions
            .AsNoTracking()
            .Where(t => t.CompanyId == request.CompanyId && t.SourceVoucherId != null)
            .Select(t => t.SourceVoucherId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);

        // A hash set keeps the per-candidate membership check constant-time instead of scanning
        // the list once per voucher.
        var processedSet = processedIds.ToHashSet();

        var candidateIds = await _db.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                        && v.Status == Domain.Enums.VoucherStatus.Posted
                        && (v.VoucherType.Category == Domain.Enums.VoucherCategory.PosInvoice
                            || v.VoucherType.Category == Domain.Enums.VoucherCategory.Sales
                            || v.VoucherType.Category == Domain.Enums.VoucherCategory.CreditNote))
            .Select(v => v.Id)
            .ToListAsync(cancellationToken);

        // Only Posted vouchers in the three categories that have no sourced transaction remain; an
        // empty list yields a result with all counts at zero.
        var pending = candidateIds.Where(id => !processedSet.Contains(id)).ToList();

        int accrued = 0, skipped = 0;
        foreach (var voucherId in pending)
        {
            try
            {
                // Each voucher is accrued through its own command; a false result counts as
                // skipped rather than failed.
                var didAccrue = await _sender.Send(new AccrueRewardPointsCommand(request.CompanyId, voucherId), cancellationToken);
                if (didAccrue) accrued++; else skipped++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                skipped++;
                _logger.LogWarning(ex, "Reward-points backfill failed for voucher {VoucherId} (skipped, sweep continues)", voucherId);
            }
        }

        // CandidateVouchers always equals Accrued plus Skipped, since every pending voucher lands in
        // exactly one of the two.
        return new BackfillRewardPointsResultDto(IsEnabled: true, CandidateVouchers: pending.Count, Accrued: accrued, SkippedNoPoints: skipped);
    }
}

/*
 * Purges a company's vouchers dated before a cut-off date after carrying their effect into opening
 * balances. The handler checks that the company exists and that the typed confirmation name
 * matches. It replays each stock item's non-cancelled pre-cut-off item lines to get a new opening
 * quantity and average rate, and sums each ledger's pre-cut-off lines to get a new signed opening
 * balance. It then shifts the company's year dates and removes the old vouchers with their child
 * rows. Balances must be computed before the removal, and every change is persisted by the one
 * SaveChangesAsync call at the end.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using System.Security.Claims;
using FluentValidation;
using BranoRel.Application.Features.Companies.Dtos;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// Handler executing historical voucher purge and opening carry-forward calculations.
/// </summary>
public class PurgeCompanyDataCommandHandler
    : IRequestHandler<PurgeCompanyDataCommand, PurgeCompanyDataResultDto>
{
    private readonly IApplicationDbContext _db;

    public PurgeCompanyDataCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<PurgeCompanyDataResultDto> Handle(PurgeCompanyDataCommand request, CancellationToken cancellationToken)
    {
        // 1. Verify company existence
        var company = await _db.Companies
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);

        if (company == null)
        {
            throw new NotFoundException("Company", request.CompanyId);
        }

        // 2. Perform business-safe secondary confirmation verification
        if (!string.Equals(company.Name.Trim(), request.ConfirmationCompanyName.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Both checks throw before any entity is changed, so nothing is saved on a missing
            // company or a wrong name.
            throw new FluentValidation.ValidationException("Confirmation company name does not match. Purge operation aborted for data safety.");
        }

        var cutOffDate = request.CutOffDate;

        // 3. Compute Inventory Stock Carry-Forward up to cut-off date (or pre-existing opening + net movements before cut-off)
        var stockItems = await _db.StockItems
            .Where(s => s.CompanyId == company.Id)
            .ToListAsync(cancellationToken);

        // One flat row per item line. It carries voucher date, creation time and number for
        // ordering, and the type category that ApplyMovement uses.
        var relevantVouchers = await _db.Vouchers
            .AsNoTracking()
            .Include(v => v.VoucherType)
            .Where(v => v.CompanyId == company.Id &&
                        v.Status != VoucherStatus.Cancelled &&
                        v.VoucherDate < cutOffDate)
            .SelectMany(v => v.ItemLines.Select(il => new {
                il.StockItemId,
                v.VoucherDate,
                v.CreatedAtUtc,
                v.VoucherNumber,
                Category = v.VoucherType.Category,
                il.Quantity,
                il.Rate,
                il.Amount,
                il.IsInward
            }))
            .ToListAsync(cancellationToken);

        // Ordering by date, then creation time, then voucher number gives a fixed replay order for
        // several vouchers on the same day.
        var voucherMovementsByStock = relevantVouchers
            .GroupBy(m => m.StockItemId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(m => m.VoucherDate).ThenBy(m => m.CreatedAtUtc).ThenBy(m => m.VoucherNumber).ToList()
            );

        int itemsUpdated = 0;
        foreach (var item in stockItems)
        {
            var movements = voucherMovementsByStock.GetValueOrDefault(item.Id);
            // Items with no pre-cut-off movement keep their existing opening stock and are not
            // counted as updated.
            if (movements == null || movements.Count == 0)
                continue;

            // Starting from pre-existing opening stock values
            decimal runningQty = item.OpeningStockQty;
            // The starting rate falls back from opening rate to purchase rate to zero. For
            // example, 10 units with opening rate 0 and purchase rate 50 start at a value of 500.
            decimal openingRate = item.OpeningStockRate > 0 ? item.OpeningStockRate :
                                  (item.PurchaseRate > 0 ? item.PurchaseRate : 0m);
            decimal runningValue = runningQty * openingRate;

            foreach (var m in movements)
            {
                // Quantity and value are updated in place through ref, one movement at a time in
                // chronological order.
                StockValuationCalculator.ApplyMovement(
                    ref runningQty,
                    ref runningValue,
                    m.Category,
                    m.IsInward,
                    m.Quantity,
                    m.Amount,
                    m.Rate,
                    openingRate
                );
            }

            // Re-calculate the closing average rate as the new carry-forward opening rate
            decimal newOpeningRate = runningQty > 0
                ? Math.Round(runningValue / runningQty, 2, MidpointRounding.AwayFromZero)
                : openingRate;

            // The new rate is closing value over closing quantity, so 1000 over 30 gives 33.33. If
            // quantity ends at zero or below, the old opening rate is kept. A negative result is
            // stored as zero.
            item.SetOpeningStock(runningQty, newOpeningRate >= 0 ? newOpeningRate : 0m);
            itemsUpdated++;
        }

        // 4. Compute Ledger Closing Balances up to cut-off date
        var ledgers = await _db.Ledgers
            .Where(l => l.CompanyId == company.Id)
            .ToListAsync(cancellationToken);

        // This uses the same filter as the stock query (non-cancelled, before cut-off) but reads
        // accounting lines instead of item lines.
        var voucherLinesLedgerLookup = await _db.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == company.Id &&
                        v.Status != VoucherStatus.Cancelled &&
                        v.VoucherDate < cutOffDate)
            .SelectMany(v => v.Lines.Select(vl => new { vl.LedgerId, vl.Side, vl.Amount }))
            .ToListAsync(cancellationToken);

        var ledgerLinesByLedger = voucherLinesLedgerLookup
            .GroupBy(l => l.LedgerId)
            .ToDictionary(g => g.Key, g => g.ToList());

        int ledgersUpdated = 0;
        foreach (var ledger in ledgers)
        {
            var lines = ledgerLinesByLedger.GetValueOrDefault(ledger.Id);
            if (lines == null || lines.Count == 0)
                continue;

            decimal debitTotal = lines.Where(x => x.Side == BalanceType.Debit).Sum(x => x.Amount);
            decimal creditTotal = lines.Where(x => x.Side == BalanceType.Credit).Sum(x => x.Amount);

            // Starting signed balance (Debit positive, Credit negative)
            decimal openingSignedBalance = ledger.OpeningBalanceType == BalanceType.Debit
                ? ledger.OpeningBalance
                : -ledger.OpeningBalance;

            // Debits are positive and credits negative. An opening credit of 200 becomes -200;
            // with debits of 500 and credits of 100 the closing balance is +200, stored as Debit
            // 200.
            decimal closingSignedBalance = openingSignedBalance + debitTotal - creditTotal;

            // A closing balance of exactly zero is stored as a Debit balance of zero.
            if (closingSignedBalance >= 0)
            {
                ledger.SetOpeningBalance(Math.Round(closingSignedBalance, 2, MidpointRounding.AwayFromZero), BalanceType.Debit);
            }
            else
            {
                ledger.SetOpeningBalance(Math.Round(Math.Abs(closingSignedBalance), 2, MidpointRounding.AwayFromZero), BalanceType.Credit);
            }

            ledgersUpdated++;
        }

        // 5. Modify Company year boundaries: 
        // Start date must not precede the cut-off date. Move start date forward to cut-off date if it is earlier.
        DateOnly newStartDate = company.CurrentFinancialYearFrom < cutOffDate
            ? cutOffDate
            : company.CurrentFinancialYearFrom;

        // The new start is the later of the current start and the cut-off, so a year starting
        // before the cut-off is moved forward to it.
        company.UpdateFinancialYearDates(cutOffDate, newStartDate);

        // 6. Retrieve, count, and delete historical vouchers
        var historicalVouchers = await _db.Vouchers
            .Include(v => v.Lines).ThenInclude(l => l.BillAllocations)
            .Include(v => v.ItemLines)
            .Where(v => v.CompanyId == company.Id && v.VoucherDate < cutOffDate)
            .ToListAsync(cancellationToken);

        // This query has no status filter, so cancelled pre-cut-off vouchers are deleted as well,
        // even though they were left out of the balances above. Lines, allocations and item lines
        // are loaded so the counts below include them and the removal covers them.
        int vouchersPurged = historicalVouchers.Count;
        int voucherLinesPurged = historicalVouchers.Sum(v => v.Lines.Count);
        // Despite its name, this counts voucher item lines and is reported as
        // VoucherItemLinesPurgedCount.
        int billsPurged = historicalVouchers.Sum(v => v.ItemLines.Count);
        int allocsPurged = historicalVouchers.Sum(v => v.Lines.Sum(l => l.BillAllocations.Count));

        // SaveChangesAsync still runs when nothing is removed, so the balance and date updates are
        // persisted either way.
        if (historicalVouchers.Count > 0)
        {
            _db.Vouchers.RemoveRange(historicalVouchers);
        }

        // 7. Commit transactions
        await _db.SaveChangesAsync(cancellationToken);

        // The books now begin at the cut-off date, and the message prints it in dd-MMM-yyyy form.
        return new PurgeCompanyDataResultDto(
            CompanyId: company.Id,
            CompanyName: company.Name,
            CutOffDate: cutOffDate,
            VouchersPurgedCount: vouchersPurged,
            VoucherLinesPurgedCount: voucherLinesPurged,
            VoucherItemLinesPurgedCount: billsPurged,
            BillAllocationsPurgedCount: allocsPurged,
            LedgerBalancesUpdatedCount: ledgersUpdated,
            StockOpeningBalancesUpdatedCount: itemsUpdated,
            NewBooksBeginningFrom: cutOffDate,
            Message: $"Successfully purged {vouchersPurged} historical vouchers prior to {cutOffDate:dd-MMM-yyyy}. Financial opening balances and stock carry-forwards have been preserved."
        );
    }
}

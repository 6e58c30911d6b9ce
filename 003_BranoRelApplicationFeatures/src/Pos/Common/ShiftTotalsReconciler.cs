using System.Text.RegularExpressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Domain.Entities.Pos;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Pos.Common;

/// <summary>
/// Recomputes a <see cref="CashierShift"/>'s summary totals from the posted vouchers stamped
/// with this shift. POS returns add their cash credit lines to refunds; every other voucher counts
/// as an invoice and its debit (tender) lines are split into cash, UPI, card or bank by ledger.
/// A shift with no vouchers stamped at all is left untouched.
///
/// Shared, not command-specific, so every caller computes these totals the same way.
/// Deliberately does NOT save — the caller already has a <c>SaveChangesAsync</c>
/// pending for the voucher/shift change, so reconciling folds into the same database write.
/// </summary>
internal static class ShiftTotalsReconciler
{
    /// <summary>
    /// Word boundaries keep substrings from matching, e.g. "cardamom" is not a card ledger.
    /// </summary>
    private static readonly Regex UpiPattern = new(@"\b(upi|gpay|google\s*pay|phonepe|paytm|bhim)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CardPattern = new(@"\b(cards?|swipe|pos\s*machine|visa|mastercard|rupay)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static async Task ReconcileAsync(IApplicationDbContext db, Guid companyId, CashierShift shift, CancellationToken cancellationToken)
    {
        var sales = await db.Vouchers.AsNoTracking()
            .Include(v => v.Lines)
            .Include(v => v.VoucherType)
            .Where(v => v.CompanyId == companyId
                        && v.CashierShiftId == shift.Id
                        && v.Status == VoucherStatus.Posted)
            .ToListAsync(cancellationToken);

        // An empty posted list alone is not enough to skip: if any voucher of another status is
        // stamped, totals are reset to zero so a shift whose last sale was cancelled no longer
        // shows it.
        if (sales.Count == 0 && !await db.Vouchers.AsNoTracking().AnyAsync(v => v.CompanyId == companyId && v.CashierShiftId == shift.Id, cancellationToken))
        {
            return;
        }

        var cashLedgerIds = await CashFlowHelper.GetCashLedgerIdsAsync(db, companyId, cancellationToken);
        // Only non-cash debit lines of non-return vouchers need names, so ledger names are fetched
        // for those alone, in one query.
        var tenderLedgerIds = sales
            .Where(v => v.VoucherType?.Category != VoucherCategory.CreditNote)
            .SelectMany(v => v.Lines)
            .Where(l => l.Side == BalanceType.Debit && !cashLedgerIds.Contains(l.LedgerId))
            .Select(l => l.LedgerId)
            .Distinct()
            .ToList();

        var tenderLedgerNames = tenderLedgerIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Ledgers.AsNoTracking()
                .Where(l => l.CompanyId == companyId && tenderLedgerIds.Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        decimal cash = 0m, card = 0m, upi = 0m, bank = 0m, refunds = 0m;
        var invoiceCount = 0;

        foreach (var sale in sales)
        {
            // A voucher with no loaded type counts as an invoice, not a return.
            if (sale.VoucherType?.Category == VoucherCategory.CreditNote)
            {
                // Returns count only cash credit lines as refunds; non-cash refund lines are not
                // totalled anywhere and returns never reduce invoiceCount.
                refunds += sale.Lines.Where(l => l.Side == BalanceType.Credit && cashLedgerIds.Contains(l.LedgerId)).Sum(l => l.Amount);
                continue;
            }
            invoiceCount++;

            foreach (var tenderLine in sale.Lines.Where(l => l.Side == BalanceType.Debit))
            {
                if (cashLedgerIds.Contains(tenderLine.LedgerId))
                {
                    cash += tenderLine.Amount;
                    continue;
                }

                var ledgerName = tenderLedgerNames.GetValueOrDefault(tenderLine.LedgerId) ?? string.Empty;
                // UPI is tested before card, so a ledger name matching both patterns counts as
                // UPI; a name matching neither, or a ledger not found for this company, falls into
                // bank.
                if (UpiPattern.IsMatch(ledgerName)) upi += tenderLine.Amount;
                else if (CardPattern.IsMatch(ledgerName)) card += tenderLine.Amount;
                else bank += tenderLine.Amount;
            }
        }

        // Paid-in and paid-out are passed back unchanged because they are not derived from
        // vouchers.
        shift.UpdateSalesTotals(
            cash,
            card,
            upi,
            bank,
            refunds,
            invoiceCount,
            shift.CashPaidIn,
            shift.CashPaidOut);
    }
}

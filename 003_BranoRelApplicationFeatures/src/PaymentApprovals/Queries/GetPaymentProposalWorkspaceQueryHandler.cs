using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Queries;

/// <summary>
/// One round-trip for the whole "who must we pay today?" page: the cash &amp; bank position (what can
/// actually be paid), every supplier we owe (their open bills), and the fund‑availability provisions
/// — grouped by supplier.
/// </summary>
public class GetPaymentProposalWorkspaceQueryHandler : IRequestHandler<GetPaymentProposalWorkspaceQuery, PaymentProposalWorkspaceDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;

    public GetPaymentProposalWorkspaceQueryHandler(IApplicationDbContext db, ISender sender)
    {
        _db = db;
        _sender = sender;
    }

    public async Task<PaymentProposalWorkspaceDto> Handle(GetPaymentProposalWorkspaceQuery request, CancellationToken cancellationToken)
    {
        // The page anchors on the firm's latest voucher date, not the wall clock —
        // an explicit AsOfDate still wins.
        var latestVoucherDate = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && v.Status == BranoRel.Domain.Enums.VoucherStatus.Posted)
            .MaxAsync(v => (DateOnly?)v.VoucherDate, cancellationToken);
        // Posted vouchers only set the anchor; with none posted and no explicit date, the business
        // clock's today is used.
        var asOfDate = request.AsOfDate ?? latestVoucherDate ?? BranoRel.Application.Common.BusinessClock.Today;
        var setting = await PaymentApprovalSettingHelper.GetOrCreateAsync(_db, request.CompanyId, cancellationToken);

        // 1) Availability (what can *actually* be paid): the cash & bank summary plus any cash/bank
        //    ledgers with a credit limit that the summary left out, sorted by group. Overdraft
        //    accounts are flagged.
        var summary = await _sender.Send(new BranoRel.Application.Features.Reports.Queries.GetCashBankSummaryQuery(request.CompanyId, asOfDate), cancellationToken);
        var cashBankLedgerIds = await BranoRel.Application.Features.Reports.Queries.CashFlowHelper.GetCashAndBankLedgerIdsAsync(_db, request.CompanyId, cancellationToken);
        var fundedLedgerIds = summary.Lines.Select(l => l.LedgerId).ToList();
        // With no cash/bank ledgers the extra-ledger query is skipped, which also avoids sending
        // an empty Contains list to the database.
        var cashBankLines = cashBankLedgerIds.Count == 0
            ? new List<CashBankSummaryLineDto>()
            : await _db.Ledgers.AsNoTracking()
                .Where(l => l.CompanyId == request.CompanyId && cashBankLedgerIds.Contains(l.Id) && l.CreditLimit > 0 && !fundedLedgerIds.Contains(l.Id))
                .Select(l => new CashBankSummaryLineDto(l.Id, l.Name,
                    l.AccountGroup != null ? l.AccountGroup.Name : "(Ungrouped)", 0m, 0m))
                .ToListAsync(cancellationToken);
        // Rows are re-sorted by group then ledger name only when extra lines were appended;
        // otherwise the summary's own order stands.
        var cashBankRows = cashBankLines.Count == 0
            ? summary.Lines
            : summary.Lines.Concat(cashBankLines).OrderBy(l => l.GroupName).ThenBy(l => l.LedgerName).ToList();
        var fundLedgerIds = cashBankRows.Select(l => l.LedgerId).ToList();
        var creditLimitByLedgerId = fundLedgerIds.Count == 0
            ? new Dictionary<Guid, decimal?>()
            : await _db.Ledgers.AsNoTracking()
                .Where(l => fundLedgerIds.Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, l => l.CreditLimit, cancellationToken);
        var overdraftLedgerIds = await BranoRel.Application.Features.Reports.Queries.CashFlowHelper.GetOverdraftLedgerIdsAsync(_db, request.CompanyId, cancellationToken);
        var fundProvisions = PaymentFundAvailabilityHelper.BuildFundProvisions(cashBankRows, creditLimitByLedgerId, overdraftLedgerIds);

        // 2) Creditors — groups marked as creditor in Payment Approval Settings PLUS their
        //    sub-groups are scanned, so a ledger posted under a child group (e.g. "Supplier - Domestic")
        //    still shows up when the user marked the parent ("Supplier") as a creditor group.
        var creditorAccountGroupIds = setting.GetCreditorAccountGroupIds();
        List<Guid> ledgerIds;
        IReadOnlyCollection<Guid>? ledgerFilter;
        // With creditor groups configured, the ledger list is also passed as a filter so only
        // those ledgers are computed; the keyword fallback passes a null filter and relies on the
        // id list alone.
        if (creditorAccountGroupIds.Count > 0)
        {
            var expandedGroupIds = BranoRel.Application.Features.PaymentApprovals.Common.PaymentApprovalCreditorGroupsHelper.ExpandWithSubGroups(
                creditorAccountGroupIds,
                await _db.AccountGroups.AsNoTracking()
                    .Where(g => g.CompanyId == request.CompanyId)
                    .ToListAsync(cancellationToken));
            ledgerIds = await _db.Ledgers.AsNoTracking()
                .Where(l => l.CompanyId == request.CompanyId &&
                            expandedGroupIds.Contains(l.AccountGroupId))
                .Select(l => l.Id)
                .ToListAsync(cancellationToken);
            ledgerFilter = ledgerIds;
        }
        else
        {
            // No creditor groups configured — fall back to matching ledgers by group name keyword.
            ledgerIds = await _db.Ledgers.AsNoTracking()
                .Where(l => l.CompanyId == request.CompanyId &&
                            l.AccountGroup != null &&
                            (EF.Functions.Like(l.AccountGroup.Name, "%Debtor%") ||
                             EF.Functions.Like(l.AccountGroup.Name, "%Creditor%") ||
                             EF.Functions.Like(l.AccountGroup.Name, "%Customer%") ||
                             EF.Functions.Like(l.AccountGroup.Name, "%Supplier%") ||
                             EF.Functions.Like(l.AccountGroup.Name, "%Vendor%") ||
                             EF.Functions.Like(l.AccountGroup.Name, "%Party%")))
                .Select(l => l.Id)
                .ToListAsync(cancellationToken);
            ledgerFilter = null;
        }
        // Unreferenced settlements are applied oldest-first to bills.
        var outstanding = await BillOutstandingCalculator.ComputeAsync(_db, request.CompanyId, asOfDate, ledgerFilter, ledgerIds, cancellationToken, UnreferencedSettlementMethod.Fifo, null);
        // Only bills still pending on the Cr side (what is owed to the supplier) are kept; Dr-side
        // pending rows never reach the supplier list or its totals.
        var allRows = outstanding.Where(b => b.PendingBalanceType == BranoRel.Domain.Enums.BalanceType.Credit).ToList();

        // For ledgers that only surface a fallback balance row, recompute the opening-balance FIFO
        // split from their transactions to find the oldest bill date.

        var fallbackRows = allRows.Where(b => b.IsFallbackBalance).ToList();
        // One ledger can yield several fallback rows, so ids are de-duplicated before the
        // per-ledger FIFO pass.
        var fallbackLedgerIds = fallbackRows.Select(b => b.LedgerId).Distinct().ToList();
        var oldestBillDateByLedgerId = new Dictionary<Guid, DateOnly?>();
        if (fallbackLedgerIds.Count > 0)
        {
            var ledgerRows = await _db.Ledgers.AsNoTracking()
                .Where(l => fallbackLedgerIds.Contains(l.Id))
                .Select(l => new
                {
                    l.Id,
                    l.OpeningBalance,
                    l.OpeningBalanceType
                })
                .ToListAsync(cancellationToken);

            // Pre-load the voucher lines of these ledgers, grouped by ledger, so the FIFO splitter
            // has numbers + sides + amounts + voucher dates available without N+1 queries.
            var creditLines = await (
                from line in _db.VoucherLines.AsNoTracking()
                join voucher in _db.Vouchers.AsNoTracking() on line.VoucherId equals voucher.Id
                where voucher.CompanyId == request.CompanyId
                    && voucher.Status == BranoRel.Domain.Enums.VoucherStatus.Posted
                    && voucher.VoucherDate <= asOfDate
                    && fallbackLedgerIds.Contains(line.LedgerId)
                orderby voucher.VoucherDate
                select new
                {
                    line.LedgerId,
                    VoucherDate = voucher.VoucherDate,
                    VoucherNumber = voucher.VoucherNumber,
                    Side = line.Side,
                    line.Amount
                }).ToListAsync(cancellationToken);
            var creditsByLedger = creditLines.ToLookup(l => l.LedgerId);

            foreach (var ledgerRow in ledgerRows)
            {
                var ledgerCredits = creditsByLedger[ledgerRow.Id]
                    .Select(l => (l.VoucherDate, l.VoucherNumber, l.Side, l.Amount))
                    .ToList();
                var fifoLines = LedgerFifoBillSplitter.SplitCreditorBalance(
                    ledgerRow.OpeningBalance,
                    ledgerRow.OpeningBalanceType,
                    ledgerCredits);
                var oldest = fifoLines.Where(b => b.BillDate.HasValue).Select(b => b.BillDate!.Value).ToList();
                // A split with no dated line stores null, and the supplier's age is then left
                // blank instead of falling back to row dates.
                oldestBillDateByLedgerId[ledgerRow.Id] = oldest.Count == 0 ? null : oldest.Min();
            }
        }

        // Net each supplier's bills against its true net credit, so bills already settled by
        // credit notes, returns or advances drop out.
        var supplierLedgerIds = allRows.Select(b => b.LedgerId).Distinct().ToList();
        var trueNetCreditByLedgerId = await CreditorBillReconciler.ComputeTrueNetCreditByLedgerAsync(
            _db, request.CompanyId, asOfDate, supplierLedgerIds, cancellationToken);

        // Grouping keys on name and group as well as id, so a ledger reported under two names or
        // groups would become two suppliers.
        var suppliers = allRows
            .GroupBy(b => new { b.LedgerId, b.LedgerName, b.GroupName })
            .Select(g =>
            {
                var rows = g.ToList();
                decimal pending;
                int billCount;
                DateOnly? oldestBill;
                DateOnly? oldestDue;
                // Fallback ledgers skip the reconciler: their rows are a balance rather than
                // individual bills, so every Cr row counts as pending as-is and the bill count is
                // simply the row count.
                if (rows.Count > 0 && rows[0].IsFallbackBalance)
                {
                    pending = rows.Sum(x => x.PendingAmount);
                    billCount = rows.Count;
                    // Fallback rows take the oldest bill date from the FIFO split above.
                    oldestBill = oldestBillDateByLedgerId.TryGetValue(g.Key.LedgerId, out var d)
                        ? d
                        : (rows.Any(x => x.BillDate.HasValue) ? rows.Where(x => x.BillDate.HasValue).Min(x => x.BillDate) : null);
                    oldestDue = rows.Any(x => x.DueDate.HasValue) ? rows.Where(x => x.DueDate.HasValue).Min(x => x.DueDate) : null;
                }
                else
                {
                    // A supplier missing from the net-credit map is reconciled against zero, so
                    // whether its bills survive rests on how Reconcile treats a zero net.
                    var trueNet = trueNetCreditByLedgerId.TryGetValue(g.Key.LedgerId, out var net) ? net : 0m;
                    var reconciled = CreditorBillReconciler.Reconcile(
                        rows.Select((row, i) => new CreditorBillReconciler.BillAmount(i, row.BillDate, row.PendingAmount)).ToList(),
                        trueNet);
                    // Reconcile hands back the positional index given to each bill, which maps
                    // survivors back to their source rows so due and bill dates come only from
                    // bills that remain open.
                    var survivingIndices = reconciled.Select(r => r.Index).ToHashSet();
                    var survivingRows = rows.Where((x, i) => survivingIndices.Contains(i)).ToList();
                    pending = reconciled.Sum(r => r.PendingAmount);
                    billCount = reconciled.Count;
                    oldestBill = survivingRows.Any(x => x.BillDate.HasValue) ? survivingRows.Where(x => x.BillDate.HasValue).Min(x => x.BillDate) : null;
                    oldestDue = survivingRows.Any(x => x.DueDate.HasValue) ? survivingRows.Where(x => x.DueDate.HasValue).Min(x => x.DueDate) : null;
                }
                // Ages the supplier by whole days from its oldest surviving bill to the as-of
                // date, e.g. as-of day 10 Mar and oldest bill 25 Feb give 13; with no dated bill
                // the age stays null rather than zero.
                var days = oldestBill.HasValue ? (int?)asOfDate.DayNumber - oldestBill.Value.DayNumber : null;
                return new PayableSupplierDto(g.Key.LedgerId, g.Key.LedgerName, g.Key.GroupName, pending, billCount, oldestDue, oldestBill, days);
            })
            .Where(c => c.TotalPending > 0.005m)
            .OrderByDescending(c => c.TotalPending)
            .ToList();

        return new PaymentProposalWorkspaceDto(
            asOfDate,
            fundProvisions,
            fundProvisions.Sum(f => f.AvailableForPayment),
            suppliers,
            suppliers.Sum(c => c.TotalPending));
    }
}

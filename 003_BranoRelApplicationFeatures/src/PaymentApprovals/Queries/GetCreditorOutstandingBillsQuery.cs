using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.PaymentApprovals.Queries;

/// <summary>
/// Returns the outstanding bills ("Choose by bill" list) for one creditor ledger. Built on the
/// bill-wise calculator (<see cref="BillOutstandingCalculator"/>). Only rows with a pending credit
/// balance are kept; their amounts are reconciled to the ledger's true net credit, and the bills
/// are returned oldest first.
/// </summary>
/// <param name="CompanyId">Company scope.</param>
/// <param name="LedgerId">The creditor ledger.</param>
/// <param name="AsOfDate">
/// Optional cutoff (a backdated voucher date); defaults to the latest Posted voucher date, falling
/// back to today when the company has no posted vouchers.
/// </param>
public record GetCreditorOutstandingBillsQuery(
    Guid CompanyId,
    Guid LedgerId,
    DateOnly? AsOfDate) : IRequest<LedgerOutstandingBillsDto>, ICompanyScopedRequest;

public class GetCreditorOutstandingBillsQueryHandler
    : IRequestHandler<GetCreditorOutstandingBillsQuery, LedgerOutstandingBillsDto>
{
    private readonly IApplicationDbContext _db;

    public GetCreditorOutstandingBillsQueryHandler(IApplicationDbContext db) => _db = db;
    
    public async Task<LedgerOutstandingBillsDto> Handle(
        GetCreditorOutstandingBillsQuery request, CancellationToken cancellationToken)
    {
        Ledger ledger = await _db.Ledgers.AsNoTracking()
                            .FirstOrDefaultAsync(l => l.CompanyId == request.CompanyId && l.Id == request.LedgerId, cancellationToken)
                        ?? throw new NotFoundException(nameof(Ledger), request.LedgerId);

        DateOnly? latestPosted = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && v.Status == VoucherStatus.Posted)
            .MaxAsync(v => (DateOnly?)v.VoucherDate, cancellationToken);

        // An explicit cutoff wins over the latest posted voucher date, which in turn wins over
        // today.
        DateOnly asOfDate = request.AsOfDate ?? latestPosted ?? BusinessClock.Today;
        // The same one-element array is passed twice to the calculator, so the set of ledgers it
        // covers and the set it scopes to are both this creditor alone.
        Guid[] ledgerIds = [request.LedgerId];

        var outstanding = await BillOutstandingCalculator.ComputeAsync(
            _db, request.CompanyId, asOfDate, ledgerIds, ledgerIds, cancellationToken);

        var results = new List<LedgerOutstandingBillDto>();
        // Debit-pending rows, such as advances, are not offered as bills to pay.
        foreach (BillOutstandingLine b in outstanding.Where(b => b.PendingBalanceType == BalanceType.Credit))
        {
            // Overdue is set only once the due date has passed; a bill due on the cutoff day
            // itself gives null, not 0. For example, due 10 March with cutoff 15 March gives 5.
            int? overdue = b.DueDate is { } due && due < asOfDate
                ? asOfDate.DayNumber - due.DayNumber
                : null;
            // Age is counted from the bill date to the cutoff, so a bill dated on the cutoff day
            // is 0, and one dated after a backdated cutoff comes out negative.
            int? age = b.BillDate is { } date ? asOfDate.DayNumber - date.DayNumber : null;
            results.Add(new LedgerOutstandingBillDto(
                b.BillReference, b.RefType, b.BillDate, age, b.DueDate, overdue, b.OriginalAmount, b.PendingAmount));
        }

        // Reconcile the displayed bills to the ledger's true net credit; bills that receive no
        // allocation are dropped.
        if (results.Count > 0)
        {
            // A ledger with no entry in the reconciler's result is treated as having zero net
            // credit.
            decimal trueNet = (await CreditorBillReconciler.ComputeTrueNetCreditByLedgerAsync(
                                  _db, request.CompanyId, asOfDate, [request.LedgerId], cancellationToken))
                              .TryGetValue(request.LedgerId, out decimal net) ? net : 0m;
            var amounts = new List<CreditorBillReconciler.BillAmount>();
            for (int i = 0; i < results.Count; i++)
            {
                amounts.Add(new CreditorBillReconciler.BillAmount(i, results[i].BillDate, results[i].PendingAmount));
            }
            // Bills are keyed by their position in results, so an index missing from the
            // reconciler's output means that bill got no share of the true net and is left out
            // below.
            Dictionary<int, decimal> allocated = CreditorBillReconciler.Reconcile(amounts, trueNet)
                .ToDictionary(b => b.Index, b => b.PendingAmount);
            var reconciled = new List<LedgerOutstandingBillDto>();
            for (int i = 0; i < results.Count; i++)
            {
                if (allocated.TryGetValue(i, out decimal amount))
                {
                    reconciled.Add(results[i] with { PendingAmount = amount });
                }
            }
            results = reconciled;
        }

        // Oldest bill first (bill date, then reference; undated bills last).
        results = results
            .OrderBy(b => b.BillDate ?? DateOnly.MaxValue)
            .ThenBy(b => b.BillReference)
            .ToList();
        // The total is summed after reconciliation, so it matches the amounts shown on the rows.
        return new LedgerOutstandingBillsDto(
            ledger.Id, ledger.Name, asOfDate, results, results.Sum(b => b.PendingAmount));
    }
}

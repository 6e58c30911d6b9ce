/*
 * Builds a company's e-way bill register from its e-way bill records and their vouchers. All
 * records for the company are loaded first. Their vouchers are then fetched in a single query with
 * lines and ledgers and keyed by id. Each record becomes a DTO, and the date range is applied
 * afterwards in memory against the voucher date.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Compliance.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Compliance;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Compliance.Queries;

public class GetEWayBillRegisterQueryHandler : IRequestHandler<GetEWayBillRegisterQuery, EWayBillRegisterDto>
{
    private readonly IApplicationDbContext _db;
    public GetEWayBillRegisterQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<EWayBillRegisterDto> Handle(GetEWayBillRegisterQuery request, CancellationToken ct)
    {
        // No date filter is applied here, because the range is checked against the voucher date,
        // which is only known after the join.
        var records = await _db.EWayBillRecords.AsNoTracking()
            .Where(r => r.CompanyId == request.CompanyId)
            .ToListAsync(ct);

        var voucherIds = records.Select(r => r.VoucherId).Distinct().ToList();
        var vouchers = await _db.Vouchers.AsNoTracking()
            .Include(v => v.Lines).ThenInclude(l => l.Ledger)
            .Where(v => voucherIds.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, ct);

        // Records whose voucher was not found are dropped without notice, and the later date
        // filter includes both FromDate and ToDate.
        var items = records
            .Where(r => vouchers.ContainsKey(r.VoucherId))
            .Select(r => {
                var v = vouchers[r.VoucherId];
                // The line with the largest amount is taken as the party line, so its ledger name
                // is shown as the party, or null when there are no lines.
                var partyLine = v.Lines.OrderByDescending(l => l.Amount).FirstOrDefault();
                // Uses the larger of the debit and credit totals, for example debits 1180 against
                // credits 1000 plus 180 gives 1180.
                var amount = Math.Max(
                    v.Lines.Where(l => l.Side == Domain.Enums.BalanceType.Debit).Sum(l => l.Amount),
                    v.Lines.Where(l => l.Side == Domain.Enums.BalanceType.Credit).Sum(l => l.Amount));
                return new EWayBillRecordDto(
                    r.Id, v.Id, v.VoucherNumber, v.VoucherDate,
                    partyLine?.Ledger?.Name, amount, r.Status.ToString(),
                    r.EwbNumber, r.EwbDate, r.ValidUpto,
                    r.GeneratedAtUtc, r.AcknowledgedAtUtc, r.CancelledAtUtc,
                    r.CancelReason, r.LastFailureReason);
            })
            .Where(l => l.VoucherDate >= request.FromDate && l.VoucherDate <= request.ToDate)
            .OrderByDescending(l => l.GeneratedAtUtc)
            .ToList();

        return new EWayBillRegisterDto(request.FromDate, request.ToDate, items);
    }
}

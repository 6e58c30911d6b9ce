/*
 * Builds a company's e-invoice register for a date window using two database reads: first every
 * e-invoice record for the company, then the vouchers those records point to, with their lines and
 * ledgers, keyed by voucher id. Each record is joined in memory to its voucher and flattened into
 * one row. Records whose voucher was not found are dropped, and the date window is applied to
 * voucher dates only after that join.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Compliance.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Compliance.Queries;

public record GetEInvoiceRegisterQuery(Guid CompanyId, DateOnly FromDate, DateOnly ToDate)
    : IRequest<EInvoiceRegisterDto>, ICompanyScopedRequest;

public class GetEInvoiceRegisterQueryHandler : IRequestHandler<GetEInvoiceRegisterQuery, EInvoiceRegisterDto>
{
    private readonly IApplicationDbContext _db;

    public GetEInvoiceRegisterQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<EInvoiceRegisterDto> Handle(GetEInvoiceRegisterQuery request, CancellationToken ct)
    {
        var records = await _db.EInvoiceRecords
            .AsNoTracking()
            .Where(r => r.CompanyId == request.CompanyId)
            .ToListAsync(ct);

        // Record ids drive the voucher lookup, so only vouchers that some record references are
        // fetched; Lines and Ledger are included because each row needs amounts and a ledger name.
        var voucherIds = records.Select(r => r.VoucherId).ToList();
        var vouchers = await _db.Vouchers
            .AsNoTracking()
            .Include(v => v.Lines)
            .ThenInclude(l => l.Ledger)
            .Where(v => voucherIds.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, ct);

        // Both date bounds are inclusive and are checked in memory against the voucher date, after
        // which rows are ordered newest first.
        var items = records
            .Where(r => vouchers.ContainsKey(r.VoucherId))
            .Select(r =>
            {
                var voucher = vouchers[r.VoucherId];
                // The line with the largest amount supplies the ledger name; on a tie the first
                // such line in loaded order wins, and a voucher with no lines gives a null name.
                var primaryLedger = voucher.Lines.OrderByDescending(l => l.Amount).FirstOrDefault();
                // Takes the larger side total, e.g. debits of 100 and 18 against a credit of 100
                // give max(118, 100) = 118.
                var totalValue = Math.Max(
                    voucher.Lines.Where(l => l.Side == Domain.Enums.BalanceType.Debit).Sum(l => l.Amount),
                    voucher.Lines.Where(l => l.Side == Domain.Enums.BalanceType.Credit).Sum(l => l.Amount));
                return new EInvoiceRecordDto(
                    r.Id,
                    voucher.Id,
                    voucher.VoucherNumber,
                    voucher.VoucherDate,
                    primaryLedger?.Ledger?.Name,
                    totalValue,
                    r.Status.ToString(),
                    r.GeneratedAtUtc,
                    r.AcknowledgedAtUtc,
                    r.CancelledAtUtc,
                    r.CancelReason,
                    voucher.Irn,
                    voucher.IrnAckNo,
                    voucher.IrnAckDate,
                    r.LastFailureReason);
            })
            .Where(l => l.VoucherDate >= request.FromDate && l.VoucherDate <= request.ToDate)
            .OrderByDescending(l => l.VoucherDate)
            .ToList();

        return new EInvoiceRegisterDto(request.FromDate, request.ToDate, items);
    }
}

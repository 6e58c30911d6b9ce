/*
 * Creates or updates the e-invoice record for one posted sales or debit-note voucher, and returns
 * true only when it saves a change. The handler loads the voucher with its type and ledger lines,
 * then checks the company's e-invoice flag and a buyer GSTIN before looking for an existing
 * record. The record's JSON comes from GetEInvoiceJsonQuery, sent through MediatR and serialized
 * with System.Text.Json.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Queries;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace BranoRel.Application.Features.Compliance.Commands;

public record AutoGenerateEInvoiceRecordCommand(Guid CompanyId, Guid VoucherId) : IRequest<bool>, ICompanyScopedRequest;

public class AutoGenerateEInvoiceRecordCommandHandler : IRequestHandler<AutoGenerateEInvoiceRecordCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;

    public AutoGenerateEInvoiceRecordCommandHandler(IApplicationDbContext db, ISender sender)
    {
        _db = db;
        _sender = sender;
    }

    public async Task<bool> Handle(AutoGenerateEInvoiceRecordCommand request, CancellationToken ct)
    {
        var voucher = await _db.Vouchers
            .Include(v => v.VoucherType)
            .Include(v => v.Lines)
            .ThenInclude(l => l.Ledger)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, ct);

        // A voucher that is missing, belongs to another company or is not posted ends here with
        // false, and nothing is written.
        if (voucher == null || voucher.Status != VoucherStatus.Posted)
            return false;

        if (voucher.VoucherType == null ||
            (voucher.VoucherType.Category != VoucherCategory.Sales &&
             voucher.VoucherType.Category != VoucherCategory.DebitNote))
            return false;

        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct);
        if (company == null || !company.IsEInvoiceApplicable)
            return false;

        // The buyer GSTIN comes from the ledger on the largest-amount line: with lines of 1000 and
        // 180, the 1000 line is used. A voucher with no lines yields null and returns false.
        var buyerGstin = voucher.Lines.OrderByDescending(l => l.Amount).FirstOrDefault()?.Ledger?.Gstin;
        if (string.IsNullOrWhiteSpace(buyerGstin))
            return false;

        var existing = await _db.EInvoiceRecords.FirstOrDefaultAsync(r => r.VoucherId == voucher.Id, ct);

        // If the voucher has an IRN, a missing record is created with true, and a ReadyToFile
        // record is acknowledged. Any other record state is left as it is.
        if (voucher.Irn != null)
        {
            if (existing == null)
            {
                var dto = await _sender.Send(new GetEInvoiceJsonQuery(request.CompanyId, request.VoucherId), ct);
                _db.EInvoiceRecords.Add(new EInvoiceRecord(request.CompanyId, voucher.Id, JsonSerializer.Serialize(dto), true));
                await _db.SaveChangesAsync(ct);
                return true;
            }
            else if (existing.Status == EInvoiceRecordStatus.ReadyToFile)
            {
                existing.MarkAcknowledged();
                await _db.SaveChangesAsync(ct);
                return true;
            }
            return false;
        }

        // Without an IRN, only the first call for a voucher creates a record. Later calls return
        // false.
        if (existing != null)
            return false;

        var fresh = await _sender.Send(new GetEInvoiceJsonQuery(request.CompanyId, request.VoucherId), ct);
        _db.EInvoiceRecords.Add(new EInvoiceRecord(request.CompanyId, voucher.Id, JsonSerializer.Serialize(fresh), false));
        await _db.SaveChangesAsync(ct);
        return true;
    }
}

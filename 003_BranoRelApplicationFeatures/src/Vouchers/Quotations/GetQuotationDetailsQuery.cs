/*
 * Fetches one quotation's details for a company, or null when not found. The handler reads the
 * quotation row, then the voucher with its item lines, both filtered by voucher and company id.
 * ToDto parses the row's stored line JSON into snapshots, which feed both the totals summary and a
 * sync check against the voucher's current item lines.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Quotations;

public record GetQuotationDetailsQuery(Guid CompanyId, Guid VoucherId)
    : IRequest<QuotationDetailsDto?>, ICompanyScopedRequest;

public class GetQuotationDetailsQueryHandler : IRequestHandler<GetQuotationDetailsQuery, QuotationDetailsDto?>
{
    private readonly IApplicationDbContext _db;
    public GetQuotationDetailsQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<QuotationDetailsDto?> Handle(GetQuotationDetailsQuery request, CancellationToken ct)
    {
        var row = await _db.VoucherQuotations.AsNoTracking()
            .FirstOrDefaultAsync(q => q.VoucherId == request.VoucherId && q.CompanyId == request.CompanyId, ct);

        // The quotation row is checked first, so a voucher without a quotation row yields null
        // before its item lines are loaded.
        if (row is null) return null;

        // Item lines are loaded here because ToDto compares them with the stored snapshots.
        var voucher = await _db.Vouchers.AsNoTracking()
            .Include(v => v.ItemLines)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, ct);

        if (voucher is null) return null;

        return ToDto(voucher, row);
    }

    internal static QuotationDetailsDto ToDto(Voucher voucher, VoucherQuotation row)
    {
        // The snapshots are parsed once and reused for the summary, the sync flag and the returned
        // line list.
        var snapshots = QuotationMath.ParseLines(row.LinesJson);
        var summary = QuotationMath.Summarise(snapshots);
        var inSync = QuotationMath.IsInSync(snapshots, voucher.ItemLines);

        return new QuotationDetailsDto(
            voucher.Id,
            voucher.VoucherNumber,
            voucher.VoucherDate,
            voucher.Status,
            voucher.ConvertedToInvoiceVoucherId,
            row.GlobalMarginPercent,
            row.ValidUntil,
            row.DocumentTitle,
            row.PrintMode,
            row.TermsAndConditions,
            row.BankDetails,
            QuotationMath.ParseHiddenColumns(row.HiddenColumnsJson),
            snapshots,
            summary,
            inSync,
            Subject: row.Subject,
            Greeting: row.Greeting);
    }
}

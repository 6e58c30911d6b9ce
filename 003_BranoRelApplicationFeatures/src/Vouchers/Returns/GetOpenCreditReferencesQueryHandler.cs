/*
 * Lists open credit references for one company. Credit-note references are joined to their
 * vouchers and kept only when redeemable and the voucher status equals 4, then narrowed by
 * optional kind, party and search text. Up to 1000 matching voucher ids, newest first, are passed
 * to CreditReferenceReader for full rows, and those with an available amount left are returned, at
 * most 200.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Returns;

public sealed class GetOpenCreditReferencesQueryHandler
    : IRequestHandler<GetOpenCreditReferencesQuery, List<CreditReferenceDto>>
{
    private readonly IApplicationDbContext _db;
    public GetOpenCreditReferencesQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<List<CreditReferenceDto>> Handle(GetOpenCreditReferencesQuery request, CancellationToken ct)
    {
        // Trimming turns whitespace-only input into an empty string, which then skips the text
        // filter just as null does.
        var search = request.Search?.Trim();
        var query = _db.CreditNoteReferences.AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), r => r.VoucherId, v => v.Id,
                (r, v) => new { r, v })
            .Where(x => x.r.CompanyId == request.CompanyId
                        && x.r.IsRedeemable
                        && (int)x.v.Status == 4)
            .Select(x => new { x.r, x.v });

        if (request.Kind is { } kind) query = query.Where(x => (int)x.r.Kind == (int)kind);
        if (request.PartyLedgerId is { } party) query = query.Where(x => x.r.PartyLedgerId == party);
        if (!string.IsNullOrEmpty(search))
            query = query.Where(x => x.v.VoucherNumber.Contains(search)
                || (x.r.CustomerName != null && x.r.CustomerName.Contains(search))
                || (x.r.CustomerPhone != null && x.r.CustomerPhone.Contains(search)));

        // Only voucher ids are loaded here, newest voucher date first with creation time as
        // tie-break, so the cap of 1000 keeps the most recent.
        var engine = await query.OrderByDescending(x => x.v.VoucherDate)
            .ThenByDescending(x => x.r.CreatedAtUtc)
            .Select(x => x.r.VoucherId)
            .Take(1000)
            .ToListAsync(ct);

        var rows = await CreditReferenceReader.ReadAsync(_db, request.CompanyId, engine, ct);

        // Rows are sorted again in memory so the result order does not rest on the reader's order.
        // The 0.004 threshold treats leftovers below it as used up: 0.003 is dropped and 0.005
        // kept.
        return rows
            .Where(r => r.Available > 0.004m)
            .OrderByDescending(r => r.Date)
            .ThenByDescending(r => r.Number)
            .Take(200)
            .ToList();
    }
}

/*
 * Lists one company's posted sales and point-of-sale vouchers that have item lines, newest first,
 * as invoices a return can be raised against. The handler builds one filtered query and projects
 * each voucher with its credit-side total. It then makes two follow-up lookups: ledger names for
 * the party ids, and the value already returned per voucher via ReturnMath. The results are merged
 * in memory, with the stored buyer name falling back to the party ledger's name.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Returns;

public sealed record GetReturnableInvoicesQuery(
    Guid CompanyId,
    Guid? PartyLedgerId = null,
    DateOnly? From = null,
    DateOnly? To = null,
    string? Search = null,
    int Take = 200) : IRequest<List<ReturnableInvoiceDto>>;

public sealed class GetReturnableInvoicesQueryHandler : IRequestHandler<GetReturnableInvoicesQuery, List<ReturnableInvoiceDto>>
{
    private readonly IApplicationDbContext _db;
    public GetReturnableInvoicesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<List<ReturnableInvoiceDto>> Handle(GetReturnableInvoicesQuery request, CancellationToken ct)
    {
        // Keeps the row count between 1 and 200, so 0 or -5 becomes 1 and 500 becomes 200.
        var take = Math.Clamp(request.Take, 1, 200);
        var search = request.Search?.Trim();

        IQueryable<Domain.Entities.Accounting.Voucher> q = _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                        && v.Status == VoucherStatus.Posted
                        && (v.VoucherType.Category == VoucherCategory.Sales || v.VoucherType.Category == VoucherCategory.PointOfSale)
                        && v.ItemLines.Any());
        if (request.PartyLedgerId is { } party)
            q = q.Where(v => v.PartyLedgerId == party || v.Lines.Any(l => l.LedgerId == party));
        // Both date bounds are inclusive.
        if (request.From is { } from) q = q.Where(v => v.VoucherDate >= from);
        if (request.To is { } to) q = q.Where(v => v.VoucherDate <= to);
        if (!string.IsNullOrEmpty(search))
        {
            q = q.Where(v => v.VoucherNumber.Contains(search)
                             || (v.BuyerName != null && v.BuyerName.Contains(search))
                             || (v.BuyerPhoneNumber != null && v.BuyerPhoneNumber.Contains(search)));
        }

        // The amount is the sum of Cr-side line amounts, and CreatedAtUtc breaks ties between
        // vouchers on the same date.
        var rows = await q
            .OrderByDescending(v => v.VoucherDate).ThenByDescending(v => v.CreatedAtUtc)
            .Select(v => new
            {
                v.Id, v.VoucherNumber, v.VoucherDate, TypeName = v.VoucherType.Name,
                v.PartyLedgerId, v.BuyerName,
                Amount = v.Lines.Where(l => l.Side == EntrySide.Cr).Sum(l => l.Amount),
            })
            .Take(take)
            .ToListAsync(ct);

        // Returning early skips both follow-up lookups when nothing matched.
        if (rows.Count == 0) return [];

        // Party names for rows without a stored buyer name.
        var partyIds = rows.Where(r => r.PartyLedgerId != null).Select(r => r.PartyLedgerId!.Value).Distinct().ToList();
        var partyNames = await _db.Ledgers.AsNoTracking()
            .Where(l => partyIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        // Value already returned per voucher.
        var ids = rows.Select(r => r.Id).ToList();
        var returned = await ReturnMath.ReturnedValuesAsync(_db, request.CompanyId, ids, ct);

        // A voucher missing from either lookup gets the dictionary's default value.
        return rows.Select(r => new ReturnableInvoiceDto(
            r.Id, r.VoucherNumber, r.VoucherDate, r.TypeName, r.PartyLedgerId,
            r.BuyerName ?? (r.PartyLedgerId is { } p ? partyNames.GetValueOrDefault(p) : null),
            r.Amount, returned.GetValueOrDefault(r.Id))).ToList();
    }
}

/*
 * Builds one page of a company's voucher list. Vouchers are narrowed by company and by any
 * supplied date range, type, status and search term, counted, sorted, and then only header fields
 * and a computed debit total are read for the requested page. The ledger lines for that page come
 * from one further query keyed by the page's voucher ids, and the company's voucher types are
 * loaded into a dictionary. Each row is then assembled in memory, with VoucherParticulars choosing
 * the shown invoice value and party name from the type's category and the lines.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Pagination;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Queries;

/// <summary>
/// Handles the GetVouchersQuery.
/// </summary>
public class GetVouchersQueryHandler : IRequestHandler<GetVouchersQuery, PagedList<VoucherListItemDto>>
{
    private readonly IApplicationDbContext _db;

    public GetVouchersQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// Executes the paged voucher query: filters by company, optional date range, type, and status,
    /// then applies free-text search and sorting. Lines are fetched in a single batch query.
    /// </summary>
    /// <param name="request">Filter and pagination parameters.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A paged list of <see cref="VoucherListItemDto"/>.</returns>
    public async Task<PagedList<VoucherListItemDto>> Handle(GetVouchersQuery request, CancellationToken cancellationToken)
    {
        var query = _db.Vouchers.Where(v => v.CompanyId == request.CompanyId);

        if (request.FromDate.HasValue)
        {
            // Both bounds are inclusive, so a voucher dated exactly on FromDate or ToDate is kept.
            var from = request.FromDate.Value;
            query = query.Where(v => v.VoucherDate >= from);
        }
        if (request.ToDate.HasValue)
        {
            var to = request.ToDate.Value;
            query = query.Where(v => v.VoucherDate <= to);
        }
        if (request.VoucherTypeId.HasValue)
        {
            var typeId = request.VoucherTypeId.Value;
            query = query.Where(v => v.VoucherTypeId == typeId);
        }
        if (request.Status.HasValue)
        {
            var status = request.Status.Value;
            query = query.Where(v => v.Status == status);
        }
        // Whitespace-only terms add no filter; otherwise a voucher matches on its number, its
        // narration, or the name of any ledger on its lines.
        if (!string.IsNullOrWhiteSpace(request.Pagination.SearchTerm))
        {
            var term = request.Pagination.SearchTerm;
            query = query.Where(v =>
                v.VoucherNumber.Contains(term) ||
                (v.Narration != null && v.Narration.Contains(term)) ||
                v.Lines.Any(l => l.Ledger != null && l.Ledger.Name.Contains(term)));
        }

        // Counting before Skip and Take gives the total across all filtered vouchers, not just
        // this page, which PagedList needs for page counts; page 3 of size 20 later skips 40 rows.
        var total = await query.CountAsync(cancellationToken);
        // Voucher number breaks ties between vouchers on the same date, so the order between pages
        // stays stable.
        query = request.Pagination.SortDescending
            ? query.OrderByDescending(v => v.VoucherDate).ThenByDescending(v => v.VoucherNumber)
            : query.OrderBy(v => v.VoucherDate).ThenBy(v => v.VoucherNumber);

        var voucherTypes = await _db.VoucherTypes
            .Where(vt => vt.CompanyId == request.CompanyId)
            .Select(vt => new { vt.Id, vt.Name, vt.Category })
            .ToDictionaryAsync(vt => vt.Id, cancellationToken);

        // Pull the current page (header rows only)
        var page = await query
            .Skip((request.Pagination.PageNumber - 1) * request.Pagination.PageSize)
            .Take(request.Pagination.PageSize)
            .Select(v => new
            {
                v.Id, v.VoucherNumber, v.VoucherDate, v.VoucherTypeId, v.Narration, v.Status, v.BuyerName, v.PartyLedgerId,
                DebitTotal = v.Lines.Any(l => l.Side == BalanceType.Debit)
                    ? v.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount)
                    : v.ItemLines.Any(il => il.IsInward)
                        ? v.ItemLines.Where(il => il.IsInward).Sum(il => il.Amount)
                        : v.ItemLines.Sum(il => il.Amount),
            })
            .ToListAsync(cancellationToken);

        // These ids bound the line query to the current page; an empty page gives an empty id list
        // and so no lines.
        var ids = page.Select(v => v.Id).ToList();

        // ONE batched query for all lines of this page's vouchers — no N+1.
        var lines = await _db.VoucherLines
            .Where(l => ids.Contains(l.VoucherId))
            .Select(l => new
            {
                l.VoucherId, l.LedgerId, l.Side, l.Amount,
                Name = l.Ledger != null ? l.Ledger.Name : null,
            })
            .ToListAsync(cancellationToken);

        // Grouping by voucher id lets each row find its lines with one dictionary lookup.
        var linesByVoucher = lines.GroupBy(l => l.VoucherId)
                                  .ToDictionary(g => g.Key, g => g.ToList());

        var items = page.Select(v =>
        {
            // A voucher with no lines is missing from the dictionary, so an empty list stands in
            // and the name lookups below yield null.
            linesByVoucher.TryGetValue(v.Id, out var voucherLines);
            voucherLines ??= new();

            // The party ledger's name is found only if that ledger appears among this voucher's
            // own lines; otherwise it stays null.
            var partyLedgerName = v.PartyLedgerId is Guid pid
                ? voucherLines.FirstOrDefault(l => l.LedgerId == pid)?.Name
                : null;
            // The largest debit and credit lines supply fallback names; among equal amounts the
            // first one met is taken.
            var topDebitName = voucherLines.Where(l => l.Side == BalanceType.Debit)
                .OrderByDescending(l => l.Amount).FirstOrDefault()?.Name;
            var topCreditName = voucherLines.Where(l => l.Side == BalanceType.Credit)
                .OrderByDescending(l => l.Amount).FirstOrDefault()?.Name;

            voucherTypes.TryGetValue(v.VoucherTypeId, out var voucherType);
            // An unknown type id falls back to the Journal category and the name "(unknown)".
            var category = voucherType?.Category ?? VoucherCategory.Journal;
            // DebitTotal is the sum of debit lines; with none, the sum of inward item lines; with
            // neither, all item lines. For example, no debit lines and item lines of 100 inward
            // and 40 outward give 100.
            var invoiceValue = VoucherParticulars.InvoiceValue(
                category,
                voucherLines.Select(l => (l.Side, l.Amount, l.Name)),
                v.DebitTotal);

            return new VoucherListItemDto(
                v.Id,
                v.VoucherNumber,
                v.VoucherDate,
                voucherType?.Name ?? "(unknown)",
                category,
                v.Narration,
                invoiceValue,
                v.Status,
                VoucherParticulars.PartyName(category, partyLedgerName, topDebitName, topCreditName, v.BuyerName));
        }).ToList();

        return PagedList<VoucherListItemDto>.Create(items, request.Pagination.PageNumber, request.Pagination.PageSize, total);
    }
}

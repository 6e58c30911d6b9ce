/*
 * Lists a company's vouchers in a date range that could go on a load sheet, with quantity and
 * weight totals. Voucher categories are chosen from the requested kind and mapped to the company's
 * voucher type ids. LoadSheetBuilder.LoadBillsAsync then turns the resulting voucher query into
 * bills. Route, search and pending filters run in memory on those bills. Open-sheet, stock item
 * and route name lookups then feed the sorted DTO list.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.LoadSheets;

/// <summary>Aday belgeler: info-only siparişler (Kind=orders), gerçek faturalar
/// (invoices) veya ikisi birden (all). Status Paid/Cancelled hariç; opsiyonel
/// rotaya göre süzülür. Ağırlık, kalem miktarı × bugünkü ürün birim ağırlığıyla
/// hesaplanır.</summary>
public record GetLoadSheetCandidatesQuery(Guid CompanyId, string? Kind, DateOnly From, DateOnly To,
    Guid? RouteId, bool NoRouteOnly, string? Search, bool OnlyPending, Guid? ExcludeLoadSheetId)
    : IRequest<IReadOnlyList<LoadSheetCandidateDto>>;

public class GetLoadSheetCandidatesQueryHandler : IRequestHandler<GetLoadSheetCandidatesQuery, IReadOnlyList<LoadSheetCandidateDto>>
{
    private readonly IApplicationDbContext _db;
    public GetLoadSheetCandidatesQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<IReadOnlyList<LoadSheetCandidateDto>> Handle(GetLoadSheetCandidatesQuery request, CancellationToken ct)
    {
        // Kind is trimmed and lower-cased, so " Invoices " selects the invoice categories. Null or
        // any unknown value falls back to sales orders only.
        var kind = (request.Kind ?? "orders").Trim().ToLowerInvariant();
        var categories = kind switch
        {
            "invoices" => LoadSheetBuilder.InvoiceCategories,
            "all" => LoadSheetBuilder.Categories,
            _ => new[] { VoucherCategory.SalesOrder },
        };
        // The categories are first mapped to this company's voucher type ids, so the voucher query
        // can filter on VoucherTypeId alone.
        var typeIds = await _db.VoucherTypes.AsNoTracking()
            .Where(t => t.CompanyId == request.CompanyId && categories.Contains(t.Category))
            .Select(t => t.Id).ToListAsync(ct);

        // Both From and To are inclusive.
        var q = _db.Vouchers.AsNoTracking().Where(v => v.CompanyId == request.CompanyId
            && typeIds.Contains(v.VoucherTypeId)
            && v.VoucherDate >= request.From && v.VoucherDate <= request.To
            && v.Status != VoucherStatus.Cancelled);
        if (request.OnlyPending)
            q = q.Where(v => v.ConvertedToInvoiceVoucherId == null); // iptal/paid zaten hariç

        // Bills outside the sales-order category that already have a converted invoice are always
        // dropped. Sales orders pass this check and are filtered on conversion only when
        // OnlyPending is set.
        var bills = (await LoadSheetBuilder.LoadBillsAsync(_db, request.CompanyId, q, ct))
            .Where(b => b.Category == VoucherCategory.SalesOrder || b.ConvertedToInvoiceVoucherId == null).ToList();

        // If RouteId and NoRouteOnly are both set, no bill can pass both filters and the list ends
        // up empty.
        if (request.RouteId is { } rid)
            bills = bills.Where(b => b.RouteId == rid).ToList();
        if (request.NoRouteOnly)
            bills = bills.Where(b => b.RouteId is null).ToList();
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            // The search is a case-insensitive substring match on voucher number, party name or
            // address. A null address never matches.
            var s = request.Search.Trim();
            bills = bills.Where(b => b.VoucherNumber.Contains(s, StringComparison.OrdinalIgnoreCase)
                || b.PartyName.Contains(s, StringComparison.OrdinalIgnoreCase)
                || (b.Address?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
        }

        // The lookup covers only the bills left after filtering and is keyed by voucher id.
        // ExcludeLoadSheetId is passed through to it.
        var onSheets = await LoadSheetQueries.OpenSheetsOfAsync(_db, request.CompanyId,
            bills.Select(b => b.VoucherId).ToList(), request.ExcludeLoadSheetId, ct);
        // Without OnlyPending, bills already on an open sheet are kept and carry that sheet's id
        // and number in the result.
        if (request.OnlyPending)
            bills = bills.Where(b => !onSheets.ContainsKey(b.VoucherId)).ToList(); // planlaşmış hariç

        var items = await LoadSheetBuilder.LoadItemsAsync(_db, request.CompanyId, bills.SelectMany(b => b.Items.Select(i => i.StockItemId)), ct);
        var routeNames = await _db.SalesRoutes.AsNoTracking().Where(r => r.CompanyId == request.CompanyId)
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);

        return bills.OrderBy(b => b.RouteId is { } id && routeNames.ContainsKey(id) ? routeNames[id] : "\uFFFF", StringComparer.OrdinalIgnoreCase)
            .ThenBy(b => b.PartyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(b => b.VoucherDate).ThenBy(b => b.VoucherNumber)
            .Select(b => new LoadSheetCandidateDto(
                b.VoucherId, b.VoucherNumber, b.VoucherDate, LoadSheetBuilder.KindOf(b.Category), b.Status.ToString(),
                b.PartyLedgerId, b.PartyName, b.Address, b.Phone,
                b.RouteId is { } rid && routeNames.ContainsKey(rid) ? rid : null,
                b.RouteId is { } r2 && routeNames.TryGetValue(r2, out var rn) ? rn : null,
                b.Items.Count,
                Math.Round(b.Items.Sum(i => i.Quantity), 3, MidpointRounding.AwayFromZero),
                b.Amount,
                Math.Round(b.Items.Sum(i => i.Quantity
                    * (items.TryGetValue(i.StockItemId, out var it) ? it.UnitWeight : 0m)), 3, MidpointRounding.AwayFromZero),
                onSheets.TryGetValue(b.VoucherId, out var os) ? os.Id : null,
                os?.Number,
                b.DeliveryStatus)).ToList();
    }
}

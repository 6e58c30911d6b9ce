/*
 * Produces an HSN-wise GST summary for one company and date range by resolving a GSTIN scope,
 * loading matching vouchers with their ledger and item lines, and looking up each stock item's
 * unit symbol in a single extra query. It then walks every item line, adds signed quantity,
 * taxable value and tax into a bucket keyed by HSN and rate, and splits the tax into IGST or equal
 * CGST/SGST halves depending on whether the buyer is in another state. Buckets are sorted into
 * rows, and grand totals are summed from those rows.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Shared.Constants;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Builds the GST (GSTR-1) HSN-wise summary. Aggregates inventory lines by
/// (HSN code × tax rate) over the posted vouchers only, and attributes each
/// voucher's tax to CGST/SGST or IGST from the buyer-state code. Goods-only by nature — no
/// stock-item line, no HSN row.
/// </summary>
public class GetHsnSummaryQueryHandler : IRequestHandler<GetHsnSummaryQuery, HsnSummaryDto>
{
    /// <summary>
    /// Item lines whose stock item has a blank or missing HSN code are grouped together under this
    /// label rather than dropped.
    /// </summary>
    private const string NoHsnLabel = "(No HSN)";

    private readonly IApplicationDbContext _db;

    public GetHsnSummaryQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<HsnSummaryDto> Handle(GetHsnSummaryQuery request, CancellationToken cancellationToken)
    {
        // The resolved scope filters the voucher query through Apply and also supplies the
        // company's own state code and state name for the interstate test below.
        var scope = await GstinScope.ResolveAsync(_db, request.CompanyId, request.Gstin, cancellationToken);

        var vouchers = await scope.Apply(_db.Vouchers)
                .AsNoTracking()
                .Include(v => v.VoucherType)
                .Include(v => v.Lines).ThenInclude(l => l.Ledger)
                .Include(v => v.ItemLines).ThenInclude(l => l.StockItem)
            .Where(v => v.CompanyId == request.CompanyId
                        && v.Status == BranoRel.Domain.Enums.VoucherStatus.Posted
                        && v.VoucherDate >= request.FromDate
                        && v.VoucherDate <= request.ToDate
                        && v.ItemLines.Count > 0
                        && v.VoucherType != null
                        && (v.VoucherType.Category == BranoRel.Domain.Enums.VoucherCategory.Sales
                            || v.VoucherType.Category == BranoRel.Domain.Enums.VoucherCategory.DebitNote
                            || v.VoucherType.Category == BranoRel.Domain.Enums.VoucherCategory.CreditNote))
            .ToListAsync(cancellationToken);

        var stockItemIds = vouchers.SelectMany(v => v.ItemLines).Select(l => l.StockItemId).Distinct().ToList();

        // Maps stock item id to unit symbol. The value is null when an item has no unit.
        var stockItemUnits = await _db.StockItems
            .AsNoTracking()
            .Include(s => s.Unit)
            .Where(s => stockItemIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Unit?.Symbol, cancellationToken);

        var buckets = new Dictionary<(string Hsn, decimal Rate), HsnTotals>();

        foreach (var voucher in vouchers)
        {
            // Credit note reverses outward supply (-1); debit note adds to it (+1).
            var sign = voucher.VoucherType.Category == BranoRel.Domain.Enums.VoucherCategory.CreditNote ? -1m : 1m;

            // Buyer attribution: snapshot on the voucher, else the ledger of the largest line.
            var buyerLine = voucher.Lines.OrderByDescending(l => l.Amount).FirstOrDefault();
            // A blank snapshot on the voucher falls back to the ledger of the highest-amount line.
            // If the voucher has no lines, both values end up null.
            var buyerState = (string.IsNullOrWhiteSpace(voucher.BuyerState) ? buyerLine?.Ledger?.State : voucher.BuyerState)?.Trim();
            var buyerGstin = (string.IsNullOrWhiteSpace(voucher.BuyerGstin) ? buyerLine?.Ledger?.Gstin : voucher.BuyerGstin)?.Trim();

            // The state name is tried first. If that gives no code, the first two characters of
            // the GSTIN are used, but only when both are digits; otherwise the code is null.
            var buyerCode = GstStateCodes.TryGetCode(buyerState)
                            ?? (buyerGstin?.Length >= 2 && char.IsDigit(buyerGstin[0]) && char.IsDigit(buyerGstin[1])
                                ? buyerGstin[..2]
                                : null);
            var ownCode = scope.StateCode;
            // State codes are compared when both are known. Otherwise the state names are
            // compared, ignoring case. If either side is still unknown, the voucher is treated as
            // intrastate.
            var interstate = !string.IsNullOrEmpty(buyerCode) && !string.IsNullOrEmpty(ownCode)
                ? !string.Equals(buyerCode, ownCode, StringComparison.OrdinalIgnoreCase)
                : !string.IsNullOrEmpty(buyerState) && !string.IsNullOrEmpty(scope.State)
                  && !string.Equals(buyerState, scope.State, StringComparison.OrdinalIgnoreCase);

            var rates = GstVoucherRates.For(voucher);

            foreach (var line in voucher.ItemLines)
            {
                var hsn = string.IsNullOrWhiteSpace(line.StockItem?.HsnCode) ? NoHsnLabel : line.StockItem.HsnCode!;
                var rate = rates.RateOf(line);
                var key = (Hsn: hsn, Rate: rate);

                // The first line that creates a bucket fixes its unit symbol.
                if (!buckets.TryGetValue(key, out var totals))
                    totals = new HsnTotals { UnitSymbol = stockItemUnits.GetValueOrDefault(line.StockItemId) };

                var taxable = line.Amount * sign;
                // For example, a credit-note line of 1000 at 18% gives a taxable value of -1000
                // and tax of -180. Intrastate, that becomes CGST -90 and SGST -90.
                var totalTax = taxable * rate / 100m;

                totals.Quantity += line.Quantity * sign;
                totals.TaxableValue += taxable;
                if (interstate)
                    totals.Igst += totalTax;
                else
                {
                    totals.Cgst += totalTax / 2m;
                    totals.Sgst += totalTax / 2m;
                }

                // HsnTotals is a struct, so totals is a copy. Without this write-back, every
                // addition above would be lost.
                buckets[key] = totals;
            }
        }

        // Rows are ordered by HSN string, then by rate, so the same HSN at different rates appears
        // as adjacent rows.
        var rows = buckets
            .OrderBy(kv => kv.Key.Hsn)
            .ThenBy(kv => kv.Key.Rate)
            .Select(kv => new HsnSummaryLineDto(
                kv.Key.Hsn,
                kv.Key.Rate,
                kv.Value.Quantity,
                kv.Value.UnitSymbol,
                kv.Value.TaxableValue,
                kv.Value.Cgst,
                kv.Value.Sgst,
                kv.Value.Igst,
                kv.Value.Cgst + kv.Value.Sgst + kv.Value.Igst))
            .ToList();

        // The grand totals are summed from the finished rows, so they always match the sum of the
        // lines.
        return new HsnSummaryDto(
            request.FromDate,
            request.ToDate,
            rows,
            rows.Sum(l => l.TaxableValue),
            rows.Sum(l => l.TotalTaxAmount));
    }

    /// <summary>
    /// A mutable value type holding the running totals for one (HSN, rate) bucket.
    /// </summary>
    private struct HsnTotals
    {
        public string? UnitSymbol;
        public decimal Quantity;
        public decimal TaxableValue;
        public decimal Cgst;
        public decimal Sgst;
        public decimal Igst;
    }
}

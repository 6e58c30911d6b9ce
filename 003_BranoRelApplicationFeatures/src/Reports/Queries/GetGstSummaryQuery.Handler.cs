/*
 * Builds a GST summary for one company over a date range by totalling posted sales-side and
 * purchase-side vouchers per tax rate. The handler resolves a GSTIN scope, loads the matching
 * vouchers, and decides for each one its sign, its buyer state code and whether its tax is IGST or
 * split into CGST and SGST. Item line amounts collect into separate outward and inward
 * dictionaries keyed by rate. BuildLines turns each dictionary into DTO lines, and the handler
 * sums them and reports outward tax minus inward tax.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetGstSummaryQueryHandler(IApplicationDbContext db) : IRequestHandler<GetGstSummaryQuery, GstSummaryDto>
{
    public async Task<GstSummaryDto> Handle(GetGstSummaryQuery request, CancellationToken cancellationToken)
    {
        // The scope filters the voucher query and supplies the company's state and state code used
        // in the IGST decision below.
        var scope = await GstinScope.ResolveAsync(db, request.CompanyId, request.Gstin, cancellationToken);

        // Ledgers are loaded for the buyer state and GSTIN fallback. Vouchers without item lines
        // are excluded, and both date bounds are inclusive.
        var vouchers = await scope.Apply(db.Vouchers)
            .AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.Lines)
                .ThenInclude(l => l.Ledger)
            .Include(v => v.ItemLines)
                .ThenInclude(l => l.StockItem)
            .Where(v => v.CompanyId == request.CompanyId &&
                        v.Status == VoucherStatus.Posted &&
                        v.VoucherDate >= request.FromDate &&
                        v.VoucherDate <= request.ToDate &&
                        v.ItemLines.Count > 0 &&
                        v.VoucherType != null &&
                        (v.VoucherType.Category == VoucherCategory.Sales ||
                         v.VoucherType.Category == VoucherCategory.PosInvoice ||
                         v.VoucherType.Category == VoucherCategory.CreditNote ||
                         v.VoucherType.Category == VoucherCategory.Purchase ||
                         v.VoucherType.Category == VoucherCategory.DebitNote))
            .ToListAsync(cancellationToken);

        var outward = new Dictionary<decimal, RateTotals>();
        var inward = new Dictionary<decimal, RateTotals>();

        foreach (var v in vouchers)
        {
            var cat = v.VoucherType!.Category;
            var isOutward = cat == VoucherCategory.Sales || cat == VoucherCategory.CreditNote ||
                            cat == VoucherCategory.PosInvoice;
            // Credit and debit notes reduce their side's totals. For example, a credit note line
            // of 1000 at 18 adds -1000 taxable value and -180 tax to the outward totals.
            var sign = cat is VoucherCategory.CreditNote or VoucherCategory.DebitNote
                ? -1m
                : 1m;

            // When the voucher carries no buyer state or GSTIN, the ledger line with the largest
            // Amount stands in for the party. With no lines, dominant is null and both fallbacks
            // are null.
            var dominant = v.Lines.OrderByDescending(l => l.Amount).FirstOrDefault();
            var buyerState = string.IsNullOrWhiteSpace(v.BuyerState) ? dominant?.Ledger?.State : v.BuyerState;
            buyerState = buyerState?.Trim();
            var buyerGstin = string.IsNullOrWhiteSpace(v.BuyerGstin) ? dominant?.Ledger?.Gstin : v.BuyerGstin;
            buyerGstin = buyerGstin?.Trim();

            // A known state name wins. Otherwise the first two GSTIN characters are used if both
            // are digits, so "29ABC…" gives "29".
            var buyerCode = GstStateCodes.TryGetCode(buyerState) ??
                (buyerGstin?.Length >= 2 && char.IsDigit(buyerGstin[0]) && char.IsDigit(buyerGstin[1])
                    ? buyerGstin[..2]
                    : null);

            var companyState = scope.State;
            // Codes are compared when both are known, and state names otherwise, ignoring case. If
            // either side is unknown, isIgst is false and the tax is split into CGST and SGST.
            var isIgst = !string.IsNullOrEmpty(buyerCode) && !string.IsNullOrEmpty(scope.StateCode)
                ? !string.Equals(buyerCode, scope.StateCode, StringComparison.OrdinalIgnoreCase)
                : !string.IsNullOrEmpty(buyerState) && !string.IsNullOrEmpty(companyState) &&
                  !string.Equals(buyerState, companyState, StringComparison.OrdinalIgnoreCase);

            var rates = GstVoucherRates.For(v);

            var target = isOutward ? outward : inward;

            foreach (var line in v.ItemLines)
            {
                decimal rate = rates.RateOf(line);
                decimal taxable = line.Amount * sign;

                // For example, taxable 1000 at rate 18 gives a tax of 180.
                decimal tax = taxable * rate / 100m;

                // RateTotals is a struct, so acc is a copy. Without the write-back at the end of
                // the loop, these additions would be lost.
                if (!target.TryGetValue(rate, out var acc))
                {
                    acc = default;
                }

                acc.TaxableValue += taxable;
                if (isIgst)
                {
                    acc.Igst += tax;
                }
                else
                {
                    // The intra-state tax is split evenly: 180 becomes 90 CGST and 90 SGST.
                    acc.Cgst += tax / 2m;
                    acc.Sgst += tax / 2m;
                }

                target[rate] = acc;
            }
        }

        var outwardLines = BuildLines(outward);
        var inwardLines = BuildLines(inward);

        decimal outTv = outwardLines.Sum(l => l.TaxableValue);
        decimal outTax = outwardLines.Sum(l => l.TotalTaxAmount);
        decimal inTv = inwardLines.Sum(l => l.TaxableValue);
        decimal inTax = inwardLines.Sum(l => l.TotalTaxAmount);

        return new GstSummaryDto(
            request.FromDate,
            request.ToDate,
            outwardLines,
            outTv,
            outTax,
            inwardLines,
            inTv,
            inTax,
            outTax - inTax);
    }

    /// <summary>
    /// Produces one line per rate in ascending order, with total tax equal to CGST plus SGST plus
    /// IGST.
    /// </summary>
    private static List<GstRateSummaryLineDto> BuildLines(Dictionary<decimal, RateTotals> byRate)
    {
        return byRate
            .OrderBy(kv => kv.Key)
            .Select(kv => new GstRateSummaryLineDto(
                kv.Key,
                kv.Value.TaxableValue,
                kv.Value.Cgst,
                kv.Value.Sgst,
                kv.Value.Igst,
                kv.Value.Cgst + kv.Value.Sgst + kv.Value.Igst))
            .ToList();
    }

    private struct RateTotals
    {
        public decimal TaxableValue;
        public decimal Cgst;
        public decimal Sgst;
        public decimal Igst;
    }
}

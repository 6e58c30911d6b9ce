using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Derives GSTR-3B (Summary of Outward Supplies and ITC) from the posted vouchers of a period.
/// <list type="bullet">
///   <item>Table 3.1 — outward taxable supplies, zero-rated supplies (SEZ and overseas buyers) and
///         nil-rated / exempt supplies.</item>
///   <item>Table 3.2 — inter-state supplies to unregistered persons, composition dealers and UIN
///         holders, by place of supply.</item>
///   <item>Table 4 — eligible ITC, with the IGST paid on imports shown on its own.</item>
///   <item>Table 5 — exempt, nil-rated and non-GST inward supplies, inter-state and intra-state.</item>
/// </list>
/// </summary>
public class GetGstr3bReturnQueryHandler : IRequestHandler<GetGstr3bReturnQuery, Gstr3bDto>
{
    private readonly IApplicationDbContext _db;

    public GetGstr3bReturnQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Accumulates every posted sales, POS, purchase and note voucher in the range, with both dates
    /// inclusive, into one GSTR-3B summary for the resolved GSTIN scope.
    /// </summary>
    public async Task<Gstr3bDto> Handle(GetGstr3bReturnQuery request, CancellationToken cancellationToken)
    {
        var scope = await GstinScope.ResolveAsync(_db, request.CompanyId, request.Gstin, cancellationToken);
        var homeState = scope.State;
        var homeStateCode = scope.StateCode;

        // Vouchers without item lines are excluded, so journal-only entries never reach the
        // return.
        var vouchers = await scope.Apply(_db.Vouchers)
            .AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.Lines).ThenInclude(l => l.Ledger)
            .Include(v => v.ItemLines).ThenInclude(l => l.StockItem)
            .Where(v => v.CompanyId == request.CompanyId
                && v.Status == VoucherStatus.Posted
                && v.VoucherDate >= request.FromDate
                && v.VoucherDate <= request.ToDate
                && v.ItemLines.Count > 0
                && v.VoucherType != null
                && (v.VoucherType.Category == VoucherCategory.Sales || v.VoucherType.Category == VoucherCategory.PosInvoice
                    || v.VoucherType.Category == VoucherCategory.CreditNote || v.VoucherType.Category == VoucherCategory.Purchase
                    || v.VoucherType.Category == VoucherCategory.DebitNote))
            .ToListAsync(cancellationToken);

        // ── Tables 3.1, 4 and 5, accumulated across every supply in the period.
        decimal outwardTaxable = 0, outwardIgst = 0, outwardCgst = 0, outwardSgst = 0;
        decimal itcIgst = 0, itcCgst = 0, itcSgst = 0, importIgst = 0;
        decimal inwardExemptInterState = 0, inwardExemptIntraState = 0;
        decimal zeroRatedTaxable = 0, nilExemptOutward = 0, zeroRatedIgst = 0;

        // Table 3.2, keyed by place of supply.
        var unregisteredPlace = new Dictionary<string, (decimal Taxable, decimal Tax)>();
        var compositionPlace = new Dictionary<string, (decimal Taxable, decimal Tax)>();
        var uinPlace = new Dictionary<string, (decimal Taxable, decimal Tax)>();

        foreach (var voucher in vouchers)
        {
            var category = voucher.VoucherType.Category;
            var isSales = category == VoucherCategory.Sales || category == VoucherCategory.CreditNote || category == VoucherCategory.PosInvoice;

            // A credit or debit note reverses the supply it refers to.
            var sign = category == VoucherCategory.DebitNote || category == VoucherCategory.CreditNote ? -1m : 1m;

            // The other side of the supply — the buyer of our sale, the seller of our purchase — taken
            // from the largest line. The voucher's own snapshot of state and GSTIN wins over the ledger's.
            var otherSide = voucher.Lines
                .OrderByDescending(l => l.Amount)
                .FirstOrDefault()?.Ledger;
            var stateName = string.IsNullOrWhiteSpace(voucher.BuyerState)
                ? otherSide?.State?.Trim() : voucher.BuyerState.Trim();
            var gstin = string.IsNullOrWhiteSpace(voucher.BuyerGstin)
                ? otherSide?.Gstin?.Trim() : voucher.BuyerGstin.Trim();
            // The state name is looked up first. Otherwise the code is the GSTIN's first two
            // characters, but only when both are digits.
            var stateCode = GstStateCodes.TryGetCode(stateName)
                ?? (gstin is { Length: >= 2 } g && char.IsDigit(g[0]) && char.IsDigit(g[1]) ? g[..2] : null);
            // A name is filled in from the code so that Table 3.2 can still key the supply by
            // place.
            if (string.IsNullOrWhiteSpace(stateName) && stateCode is not null)
            {
                stateName = GstStateCodes.TryGetStateName(stateCode) ?? stateCode;
            }

            var registrationType = otherSide?.GstRegistrationType;

            // Supplies to a SEZ or to an overseas buyer are zero-rated; a purchase from overseas is an import.
            var zeroRated = isSales && registrationType is GstRegistrationType.Sez or GstRegistrationType.OverseasExport;
            var isImport = !isSales && registrationType == GstRegistrationType.OverseasExport;

            // Zero-rated supplies and imports are always inter-state; otherwise compare the state code,
            // falling back to the state name.
            var interState = zeroRated || isImport;
            if (!interState)
            {
                // The state code comparison is preferred. When neither the codes nor the names are
                // both known, interState stays false and the supply is treated as intra-state.
                if (!string.IsNullOrEmpty(stateCode) && !string.IsNullOrEmpty(homeStateCode))
                {
                    interState = !string.Equals(stateCode, homeStateCode, StringComparison.OrdinalIgnoreCase);
                }
                else if (!string.IsNullOrEmpty(stateName) && !string.IsNullOrEmpty(homeState))
                {
                    interState = !string.Equals(stateName, homeState, StringComparison.OrdinalIgnoreCase);
                }
            }

            // Per-line rates; fall back to the stock item for data entered before a line carried its own rate.
            var billed = GstVoucherRates.For(voucher);

            // A zero-rated supply made with payment of IGST: the voucher total exceeds the item value by
            // (about) the tax on the items.
            var taxPaidOnZeroRated = false;
            if (zeroRated)
            {
                var itemTotal = voucher.ItemLines.Sum(l => l.Amount);
                var itemTax = voucher.ItemLines.Sum(l => l.Amount * billed.RateOf(l) / 100m);
                // The voucher total is taken as the larger side, since a balanced voucher carries
                // it on either the debit or the credit side.
                var voucherTotal = Math.Max(
                    voucher.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount),
                    voucher.Lines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount));
                // The 2-unit allowance absorbs rounding between the voucher total and the per-line
                // tax. Example: items 1000 at 18% give itemTax 180, and a total of 1179 still
                // counts as tax paid because 179 >= 178.
                taxPaidOnZeroRated = itemTax > 0 && voucherTotal - itemTotal >= itemTax - 2m;
            }

            // Purchases from a composition dealer, an unregistered or unidentified supplier carry no credit.
            var nonTaxableInward = !isSales && !isImport
                && (registrationType is GstRegistrationType.Composition or GstRegistrationType.Unregistered or GstRegistrationType.ConsumerEndUser
                    || string.IsNullOrWhiteSpace(gstin));

            foreach (var l in voucher.ItemLines)
            {
                var lineRate = billed.RateOf(l);
                // Notes flip the sign, so a credit note lowers outward figures and a debit note
                // lowers input credit or inward totals. Example: a credit note line of 500 at 12%
                // adds -500 taxable and -60 tax.
                var taxable = l.Amount * sign;
                var lineTax = taxable * lineRate / 100m;

                if (isSales)
                {
                    // ── Outward, Table 3.1(b): zero-rated.
                    if (zeroRated)
                    {
                        zeroRatedTaxable += taxable;
                        if (taxPaidOnZeroRated) zeroRatedIgst += lineTax;
                    }
                    // ── Outward, Table 3.1(c): nil-rated and exempt.
                    else if (lineRate <= 0)
                    {
                        nilExemptOutward += taxable;
                    }
                    // ── Outward, Table 3.1(a): taxable.
                    else
                    {
                        outwardTaxable += taxable;
                        if (interState)
                        {
                            outwardIgst += lineTax;
                        }
                        else
                        {
                            // Intra-state tax is split evenly between CGST and SGST. Example: a
                            // line tax of 90 gives 45 each.
                            outwardCgst += lineTax / 2;
                            outwardSgst += lineTax / 2;
                        }

                        // ── Table 3.2: inter-state supplies by place of supply.
                        if (interState && !string.IsNullOrEmpty(stateName))
                        {
                            // Only composition, UIN-holder and GSTIN-less buyers are listed; other
                            // registered buyers fall to null and are left out of Table 3.2.
                            var place = registrationType == GstRegistrationType.Composition ? compositionPlace
                                : registrationType == GstRegistrationType.UinHolder ? uinPlace
                                : string.IsNullOrEmpty(gstin) ? unregisteredPlace : null;
                            if (place != null)
                            {
                                // A missing place leaves cur at (0, 0), so the first line for a
                                // state starts the running totals.
                                place.TryGetValue(stateName, out var cur);
                                place[stateName] = (cur.Taxable + taxable, cur.Tax + lineTax);
                            }
                        }
                    }
                }
                // ── Inward, Table 5: exempt, nil-rated and non-GST.
                else if (lineRate <= 0 || nonTaxableInward)
                {
                    if (interState) inwardExemptInterState += taxable;
                    else inwardExemptIntraState += taxable;
                }
                // ── Inward, Table 4: eligible ITC.
                else if (interState)
                {
                    itcIgst += lineTax;
                    if (isImport) importIgst += lineTax;
                }
                else
                {
                    itcCgst += lineTax / 2;
                    itcSgst += lineTax / 2;
                }
            }
        }

        var rows = ToInterStateLines(unregisteredPlace);

        // IGST paid on zero-rated supplies is part of output tax even though it is reported apart
        // from Table 3.1(a).
        var outwardTax = outwardIgst + outwardCgst + outwardSgst + zeroRatedIgst;
        // Import IGST is already inside itcIgst and is not added again.
        var netItc = itcIgst + itcCgst + itcSgst;

        return new Gstr3bDto(
            request.CompanyId,
            request.FromDate,
            request.ToDate,
            scope.Gstin,
            new Gstr3bOutwardSupplyDto(outwardTaxable, outwardIgst, outwardCgst, outwardSgst, 0m),
            rows,
            new Gstr3bItcDto(itcIgst, itcCgst, itcSgst, 0m),
            inwardExemptInterState + inwardExemptIntraState,
            // Net tax payable: output tax less input tax credit.
            outwardTax - netItc,
            zeroRatedTaxable,
            nilExemptOutward,
            zeroRatedIgst,
            inwardExemptInterState,
            inwardExemptIntraState,
            new Gstr3bItcDto(importIgst, 0m, 0m, 0m),
            ToInterStateLines(compositionPlace),
            ToInterStateLines(uinPlace));
    }

    /// <summary>
    /// Turns a place-of-supply map into Table 3.2 rows, attaching the state code where the name
    /// resolves to one.
    /// </summary>
    internal static List<Gstr3bInterStateSupplyLineDto> ToInterStateLines(Dictionary<string, (decimal Taxable, decimal Tax)> src)
    {
        // Places whose notes fully cancel their sales net to zero taxable and are dropped. The
        // rest are ordered by place name.
        return src
            .Where(kv => kv.Value.Taxable != 0m)
            .OrderBy(kv => kv.Key)
            .Select(kv => new Gstr3bInterStateSupplyLineDto(kv.Key, GstStateCodes.TryGetCode(kv.Key), kv.Value.Taxable, kv.Value.Tax))
            .ToList();
    }
}

using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.SalesTaxRegister;

/// <summary>
/// TallyPrime's "Sales Tax Register" — the bill-wise analysis of every taxable Sales bill in the Gstin scope.
///
/// Per-bill breakdown. One row per bill; its <c>Cells</c> carry the taxable value and the tax split by
/// rate:
/// <list type="number">
/// <item>Inter-state → the full tax sits under <c>Igst</c> (the Cgst and Sgst columns are zero).</item>
/// <item>Intra-state → the tax is halved: <c>CGST = round(X/2)</c>, SGST the same figure, and the cell's
///       tax is their sum; the Igst column is zero.</item>
/// </list>
///
/// Every column is then collapsed onto the report's rate columns, per bill, per day and for the whole
/// register.
/// </summary>
public class GetSalesTaxRegisterQueryHandler : IRequestHandler<GetSalesTaxRegisterQuery, SalesTaxRegisterDto>
{
    private readonly IApplicationDbContext _db;
    public GetSalesTaxRegisterQueryHandler(IApplicationDbContext db) => _db = db;

    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Orders bill numbers the way Tally lists them, not ordinally. Ordinal string comparison puts
    /// <c>127</c> before <c>22</c> and <c>2370</c> before <c>218</c>, which reads as a defect in a register
    /// the auditor expects chronological. Digit runs compare numerically (by value, leading zeros ignored);
    /// other characters compare case-insensitively, so non-numeric numbers keep a stable order.
    /// </summary>
    internal static int CompareBillNo(string a, string b)
    {
        // Null bill numbers compare as empty, so they sort before any non-empty number.
        a ??= string.Empty;
        b ??= string.Empty;
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int i0 = i, j0 = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                var da = a[i0..i].TrimStart('0');
                var db = b[j0..j].TrimStart('0');
                // Digit runs are compared by value: once leading zeros are trimmed, a longer run
                // is the larger number, and equal-length runs compare ordinally. For example
                // "0127" trims to "127" and sorts after "22". A run of zeros trims to empty, so it
                // ranks below any nonzero run.
                int dc = da.Length == db.Length ? string.CompareOrdinal(da, db) : da.Length.CompareTo(db.Length);
                if (dc != 0) return dc;
            }
            else
            {
                int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0) return c;
                i++; j++;
            }
        }
        // The strings matched up to where one ran out, so the one with more characters left sorts
        // later; "A1" sorts before "A1B".
        return (a.Length - i).CompareTo(b.Length - j);
    }

    /// <summary>
    /// The buyer's GST type as shown in the register: export, SEZ and deemed export first, then the
    /// registration type of the party ledger, then registered or consumer.
    /// </summary>
    private static string GstTypeOf(GetGstr1ReturnQueryHandler.PartyGstPosition p, GstRegistrationType? regType) => p switch
    {
        { IsExport: true } => "Export",
        { IsSez: true } => "SEZ",
        { IsDeemed: true } => "Deemed Export",
        _ when regType == GstRegistrationType.Composition => "Composition",
        _ when regType == GstRegistrationType.UinHolder => "UIN Holder",
        { IsRegistered: true } => "Registered",
        _ => "Consumer",
    };

    public async Task<SalesTaxRegisterDto> Handle(GetSalesTaxRegisterQuery request, CancellationToken ct)
    {
        // The register is per-Gstin: the resolved scope limits the vouchers and gives the state that
        // inter-state supply is judged against.
        var scope = await GstinScope.ResolveAsync(_db, request.CompanyId, request.Gstin, ct);
        string state = scope.State;
        string stateCode = scope.StateCode;

        // ── Eligible bills ───────────────────────────────────────────────────────
        // Sales and Credit Note vouchers of the given status dated inside the window.
        var billQuery = scope.Apply(_db.Vouchers)
            .AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                     && v.Status == VoucherStatus.Posted
                     && v.VoucherDate >= request.FromDate && v.VoucherDate <= request.ToDate
                     && v.VoucherType != null
                     && (v.VoucherType.Category == VoucherCategory.Sales
                         || v.VoucherType.Category == VoucherCategory.CreditNote));

        // Bills are loaded in no particular order; the order is set only by the sort after the
        // rows are built.
        var bills = await billQuery
            .Select(v => new { v.Id, v.VoucherDate, v.VoucherNumber, TypeName = v.VoucherType.Name, v.BuyerName, v.BuyerState, v.BuyerGstin, IsCreditNote = v.VoucherType.Category == VoucherCategory.CreditNote })
            .ToListAsync(ct);

        // With no bills, the empty register still echoes the requested rate as its single column.
        if (bills.Count == 0)
        {
            return new SalesTaxRegisterDto(
                request.FromDate, request.ToDate,
                request.RatePercent is { } rawRate ? R2(rawRate) : null,
                request.RatePercent is { } rr ? new[] { R2(rr) } : Array.Empty<decimal>(),
                false, false,
                Array.Empty<SalesTaxRegisterBillDto>(), Array.Empty<SalesTaxRegisterDayDto>(),
                Array.Empty<SalesTaxRateCellDto>(),
                0m, 0m, 0m, 0);
        }

        // ── Ledger lines and item lines of each bill ─────────────────────────────
        // The ledger lines give the bill amount (the larger of the debit and credit totals) and the party
        // (the largest line); the item lines give the taxable value, rated by the stock item's GST rate.
        var allLines = await _db.VoucherLines.AsNoTracking()
            .Where(l => billQuery.Select(v => v.Id).Contains(l.VoucherId))
            .Select(l => new { l.VoucherId, l.LedgerId, l.Side, l.Amount })
            .ToListAsync(ct);
        var taxLinesByVoucher = allLines
            .GroupBy(l => l.VoucherId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var items = await _db.VoucherItemLines.AsNoTracking()
            .Where(il => billQuery.Select(v => v.Id).Contains(il.VoucherId))
            .Select(il => new { il.VoucherId, il.Amount, Rate = il.StockItem != null ? il.StockItem.GstRatePercent : (decimal?)null })
            .ToListAsync(ct);
        var itemsByVoucher = items
            .GroupBy(il => il.VoucherId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // ── Party position ──────────────────────────────────────────────────────
        var partyIds = taxLinesByVoucher.Values
            .Select(lines => lines.OrderByDescending(l => l.Amount).First().LedgerId)
            .Distinct()
            .ToList();

        var partiesById = await _db.Ledgers.AsNoTracking()
            .Where(l => partyIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Name, l.State, l.Gstin, l.GstRegistrationType })
            .ToDictionaryAsync(l => l.Id, ct);

        // The filter is rounded the same way as the item rates, so a requested 18.004 matches the
        // 18.00 column.
        decimal? rateFilter = request.RatePercent is { } raw ? R2(raw) : null;

        // ── Compose per-bill rows ───────────────────────────────────────────────
        var listed = new List<SalesTaxRegisterBillDto>();
        foreach (var b in bills)
        {
            // A bill with no item lines has nothing to rate.
            if (!itemsByVoucher.TryGetValue(b.Id, out var ilRows) || ilRows.Count == 0) continue;

            taxLinesByVoucher.TryGetValue(b.Id, out var lines);
            lines ??= new();

            // The party is the ledger on the single largest line. On a tie, the sort is stable, so
            // the first such line in the loaded order wins.
            var partyId = lines.Count > 0
                ? lines.OrderByDescending(l => l.Amount).First().LedgerId
                : (Guid?)null;
            var party = partyId.HasValue && partiesById.TryGetValue(partyId.Value, out var pp) ? pp : null;
            // Whether the supply is inter-state is judged against the scope's state. The voucher's
            // own buyer details go in alongside the party ledger's details.
            var pos = BranoRel.Application.Features.Reports.Queries.GetGstr1ReturnQueryHandler.AnalyzeParty(
                b.BuyerGstin, b.BuyerState, party?.Gstin, party?.State, party?.GstRegistrationType, state, stateCode);

            // The bill amount is the larger of the debit and credit totals, taken from all ledger
            // lines. It does not depend on the rate filter, so a filtered row can show a bill
            // amount well above its taxable value.
            decimal txv = Math.Max(
                lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount),
                lines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount));

            // Item lines with no stock item rate are grouped under rate 0. Rates are rounded to 2
            // places, so they match the rounded rate filter exactly.
            var cells = ilRows
                .GroupBy(il => R2(il.Rate ?? 0m))
                .Where(g => !rateFilter.HasValue || g.Key == rateFilter.Value)
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    decimal taxable = R2(g.Sum(il => il.Amount)) * (b.IsCreditNote ? -1m : 1m);
                    // The full tax is kept unrounded here, so the intra-state split rounds only
                    // once, at the half.
                    decimal full = taxable * g.Key / 100m;
                    if (pos.IsInterState)
                        return new SalesTaxRateCellDto(g.Key, taxable, R2(full), 0m, 0m, R2(full));

                    // CGST = round(X/2); SGST is the same figure and the cell's tax is their sum.
                    decimal cgst = R2(full / 2m);
                    // The tax is twice the rounded half, not the rounded full tax. For example 18%
                    // on 100.05 gives a full tax of 18.009; its half 9.0045 rounds to 9.00, so the
                    // tax is 18.00 and CGST and SGST are each 9.00.
                    return new SalesTaxRateCellDto(g.Key, taxable, cgst * 2m, cgst, cgst, 0m);
                })
                .ToList();

            // A bill with no item line at the filtered rate is dropped from the register
            // altogether.
            if (cells.Count == 0) continue;

            // An empty buyer name falls back to the party ledger's name, then to Cash.
            string name = string.IsNullOrWhiteSpace(b.BuyerName) ? party?.Name ?? "Cash" : b.BuyerName;
            var buyer = GstTypeOf(pos, party?.GstRegistrationType);

            listed.Add(new SalesTaxRegisterBillDto(
                b.Id, b.VoucherDate, b.VoucherNumber, b.TypeName, name,
                pos.Gstin, buyer, string.IsNullOrWhiteSpace(pos.State) ? null : pos.State,
                cells,
                cells.Sum(c => c.TaxableValue),
                cells.Sum(c => c.TaxAmount),
                R2(txv) * (b.IsCreditNote ? -1m : 1m)));
        }

        // Oldest first: date, then series, then bill no. (numeric-aware ordering).
        listed.Sort((x, y) =>
        {
            int c0 = x.Date.CompareTo(y.Date); if (c0 != 0) return c0;
            // The series is the voucher type name, compared case-insensitively. The day-band
            // grouping below uses the exact name, so two series differing only in case sort
            // together but form separate bands.
            int c1 = string.Compare(x.Series, y.Series, StringComparison.OrdinalIgnoreCase);
            return c1 != 0 ? c1 : CompareBillNo(x.BillNo, y.BillNo);
        });

        // ── Columns = the rates requested/observed ──────────────────────────────
        var rates = listed.SelectMany(b => b.Cells).Select(c => c.Rate)
            .Distinct().OrderBy(r => r).ToList();

        // A filtered rate with no activity in the window still gets its (empty) column.
        if (rateFilter.HasValue && rates.Count == 0) rates.Add(rateFilter.Value);

        // ── Daily bands ─────────────────────────────────────────────────────────
        var bills2 = listed
            .Select(b => b with { Cells = Sum(b.Cells, rates) })
            .ToList();

        // Bills were already sorted by date, series and bill number. A band therefore keeps that
        // order, so its first and last rows give the bill-number range.
        var dayBands = bills2
            .GroupBy(b => (b.Date, b.Series))
            .OrderBy(g => g.Key.Date).ThenBy(g => g.Key.Series, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var inBand = g.ToList();
                return new SalesTaxRegisterDayDto(
                    g.Key.Date, g.Key.Series,
                    inBand.First().BillNo, inBand.Last().BillNo,
                    inBand.Count,
                    Sum(inBand.SelectMany(b => b.Cells), rates),
                    inBand.Sum(b => b.TotalTaxable),
                    inBand.Sum(b => b.TotalTax),
                    inBand.Sum(b => b.BillAmount));
            })
            .ToList();

        var allCells = bills2.SelectMany(b => b.Cells);
        return new SalesTaxRegisterDto(
            request.FromDate, request.ToDate,
            rateFilter,
            rates,
            // True whenever any bill carries IGST.
            bills2.Any(b => b.Cells.Any(c => c.IgstAmount != 0)),
            // True when bills span more than one series.
            bills2.Select(b => b.Series).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1,
            bills2, dayBands,
            Sum(allCells, rates),
            bills2.Sum(b => b.TotalTaxable),
            bills2.Sum(b => b.TotalTax),
            bills2.Sum(b => b.BillAmount),
            bills2.Count);
    }

    /// <summary>
    /// Collapses a rate breakdown onto the report's rate columns: one cell per requested rate, taxable and
    /// tax columns summed, and a rate with no activity still gets its (empty) column.
    /// </summary>
    private static IReadOnlyList<SalesTaxRateCellDto> Sum(IEnumerable<SalesTaxRateCellDto> cells, IReadOnlyList<decimal> rates)
    {
        // Each column's cell is summed from that rate's cells. A cell whose rate is not among the
        // columns is left out, and a column with no cells gets zeros.
        var byRate = cells.GroupBy(c => c.Rate).ToDictionary(g => g.Key, g => g.ToList());
        return rates.Select(r => byRate.TryGetValue(r, out var band)
            ? new SalesTaxRateCellDto(r,
                band.Sum(c => c.TaxableValue), band.Sum(c => c.TaxAmount),
                band.Sum(c => c.CgstAmount), band.Sum(c => c.SgstAmount), band.Sum(c => c.IgstAmount))
            : new SalesTaxRateCellDto(r, 0m, 0m, 0m, 0m, 0m)).ToList();
    }
}

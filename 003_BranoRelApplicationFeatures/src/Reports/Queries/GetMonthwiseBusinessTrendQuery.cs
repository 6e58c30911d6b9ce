/*
 * Builds a company's month-by-month sales and purchase trend over a date range from posted
 * vouchers. Handle resolves the range and runs two database queries: ledger postings grouped by
 * month, voucher type and side, and one item-line total per voucher. It then walks each calendar
 * month in memory, and the private classifiers sort every voucher type into sales, sales return,
 * purchase or purchase return. It returns the monthly points and range totals, with net as sales
 * minus purchases.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Months is used only when FromDate and ToDate are not both supplied; a single supplied bound is
/// ignored.
/// </summary>
public record GetMonthwiseBusinessTrendQuery(
    Guid CompanyId,
    int Months = 6,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null
) : IRequest<MonthwiseBusinessTrendDto>, ICompanyScopedRequest;

public class GetMonthwiseBusinessTrendQueryHandler : IRequestHandler<GetMonthwiseBusinessTrendQuery, MonthwiseBusinessTrendDto>
{
    private readonly IApplicationDbContext _db;

    public GetMonthwiseBusinessTrendQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<MonthwiseBusinessTrendDto> Handle(GetMonthwiseBusinessTrendQuery request, CancellationToken cancellationToken)
    {
        // Resolve a date range. Caller can pass FromDate/ToDate explicitly; otherwise we
        // derive from `Months` back from the latest voucher date
        // ("as of YYYY-MM") so transferred data outside the calendar year is preserved.
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
            ?? throw new KeyNotFoundException($"Company {request.CompanyId} not found.");
        var now = DateTime.UtcNow;
        DateOnly toDate, fromDate;
        // Both bounds must be present for the explicit range; otherwise the range ends today (UTC)
        // and starts from the latest posted voucher that has ledger lines.
        if (request.FromDate is not null && request.ToDate is not null)
        {
            fromDate = request.FromDate.Value;
            toDate = request.ToDate.Value;
        }
        else
        {
            toDate = DateOnly.FromDateTime(now.Date);
            // Casting to DateOnly? makes FirstOrDefaultAsync yield null when no voucher qualifies,
            // and the next line then falls back to today.
            var asOf = await _db.Vouchers
                .Where(v => v.CompanyId == request.CompanyId && v.Status == VoucherStatus.Posted && v.Lines.Any())
                .Select(v => (DateOnly?)v.VoucherDate)
                .OrderByDescending(d => d)
                .FirstOrDefaultAsync(cancellationToken);
            asOf ??= toDate;
            // Steps back Months - 1 months and keeps the day. With Months = 6 and the latest
            // voucher in month M, the start is month M - 5, so six calendar months are walked; the
            // end stays today.
            fromDate = asOf.Value.AddMonths(-(request.Months - 1));
        }

        // Pull voucher postings per month/type/side AND voucher net amounts per month/type.
        // Postings are the ledger lines of posted vouchers; a voucher's net amount is its item-line total.
        var byCategory = await _db.Vouchers
            .Where(v => v.CompanyId == request.CompanyId && v.Status == VoucherStatus.Posted && v.VoucherDate >= fromDate && v.VoucherDate <= toDate)
            .SelectMany(v => v.Lines, (v, vp) => new { v.VoucherDate.Year, v.VoucherDate.Month, v.VoucherType.Category, v.VoucherType.Name, vp.Side, vp.Amount })
            .GroupBy(vp => new { vp.Year, vp.Month, vp.Category, vp.Name, vp.Side })
            .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Category, TypeName = g.Key.Name, g.Key.Side, Amount = g.Sum(x => x.Amount) })
            .ToListAsync(cancellationToken);
        // One row per voucher with its item-line total; these rows are summed per type below and
        // take precedence over posting sides when nonzero.
        var monthSalesReturns = await _db.Vouchers
            .Where(v => v.CompanyId == request.CompanyId && v.Status == VoucherStatus.Posted && v.VoucherDate >= fromDate && v.VoucherDate <= toDate)
            .Select(v => new { v.VoucherDate.Year, v.VoucherDate.Month, v.VoucherType.Category, TypeName = v.VoucherType.Name, Amount = v.ItemLines.Sum(i => i.Amount) })
            .ToListAsync(cancellationToken);

        var perMonth = new List<MonthwiseTrendPointDto>();
        decimal totalSalesReturn = 0, totalPurchaseReturn = 0;
        MonthwiseTrendPointDto? lowestSales = null, lowestPurchase = null;
        // The cursor starts on the first of fromDate's month, so every month gets a point even
        // without vouchers. The first month still holds only vouchers on or after fromDate's day.
        for (var cursor = new DateOnly(fromDate.Year, fromDate.Month, 1); cursor <= toDate; cursor = cursor.AddMonths(1))
        {
            var year = cursor.Year;
            var month = cursor.Month;
            decimal salesAmount = 0, salesReturnAmount = 0, purchaseAmount = 0, purchaseReturnAmount = 0;

            // Voucher-net amounts per voucher type for the month.
            var netByType = new Dictionary<(VoucherCategory, string), decimal>();
            foreach (var group in monthSalesReturns.Where(s => s.Year == year && s.Month == month).GroupBy(s => (s.Category, s.TypeName)))
                netByType[group.Key] = group.Sum(s => s.Amount);

            // Classify each (Category, TypeName) bucket; posting sides are used where no net amount exists.
            var keys = byCategory.Where(s => s.Year == year && s.Month == month)
                .GroupBy(s => new { s.Category, s.TypeName })
                .Select(g => (g.Key.Category, g.Key.TypeName))
                .ToList();
            // Only voucher types with ledger postings in the month are classified, so a type with
            // item lines but no postings adds nothing.
            foreach (var key in keys)
            {
                var lines = byCategory.Where(s => s.Year == year && s.Month == month && s.Category == key.Item1 && s.TypeName == key.Item2).ToList();
                var debit = lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
                var credit = lines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);
                // A missing key leaves net at zero, which sends the bucket to its posting-side
                // fallback.
                netByType.TryGetValue(key, out var net);
                // Checks run in order, so each bucket lands in at most one total. Sales and
                // purchase return fall back to credits; sales return and purchase fall back to
                // debits.
                if (IsSales(key.Item1, key.Item2)) salesAmount += net != 0 ? net : credit;
                else if (IsSalesReturn(key.Item1, key.Item2)) salesReturnAmount += net != 0 ? net : debit;
                else if (IsPurchase(key.Item1, key.Item2)) purchaseAmount += net != 0 ? net : debit;
                else if (IsPurchaseReturn(key.Item1, key.Item2)) purchaseReturnAmount += net != 0 ? net : credit;
            }

            // The invariant-culture label is a three-letter month, a literal apostrophe and a
            // two-digit year.
            var point = new MonthwiseTrendPointDto(
                cursor.ToString("MMM\\'yy", System.Globalization.CultureInfo.InvariantCulture), year, month,
                salesAmount, purchaseAmount, salesAmount - purchaseAmount);
            perMonth.Add(point);
            totalSalesReturn += salesReturnAmount;
            totalPurchaseReturn += purchaseReturnAmount;
            if (lowestSales is null || point.SalesAmount < lowestSales.SalesAmount) lowestSales = point;
            if (lowestPurchase is null || point.PurchaseAmount < lowestPurchase.PurchaseAmount) lowestPurchase = point;
        }

        var totalSales = perMonth.Sum(p => p.SalesAmount);
        var totalPurchase = perMonth.Sum(p => p.PurchaseAmount);
        return new MonthwiseBusinessTrendDto(
            request.CompanyId, company.Name, fromDate, toDate, perMonth.Count,
            perMonth, totalSales, totalPurchase, totalSales - totalPurchase);
    }

    /// <summary>
    /// Sales and PosInvoice always count and the listed categories never do. Any other category
    /// needs a sales word in its lowercase name and none of credit note, return or order.
    /// </summary>
    private static bool IsSales(VoucherCategory category, string name)
    {
        if (category == VoucherCategory.Sales || category == VoucherCategory.PosInvoice) return true;
        if (category is VoucherCategory.Purchase or VoucherCategory.DebitNote or VoucherCategory.CreditNote
            or VoucherCategory.SalesOrder or VoucherCategory.PurchaseOrder or VoucherCategory.ReceiptNote) return false;
        var n = name.ToLowerInvariant();
        // Heuristic: name contains sales-y word AND not a return/CN/order
        return (n.Contains("sales") || n.Contains("sale") || n.Contains("pos") || n.Contains("tax invoice"))
               && !n.Contains("credit note") && !n.Contains("return") && !n.Contains("order");
    }

    /// <summary>
    /// A CreditNote category always counts; otherwise the name must say credit note, or contain
    /// both sale and return.
    /// </summary>
    private static bool IsSalesReturn(VoucherCategory category, string name)
    {
        if (category == VoucherCategory.CreditNote) return true;
        var n = name.ToLowerInvariant();
        return n.Contains("credit note") || (n.Contains("sale") && n.Contains("return"));
    }

    /// <summary>
    /// Purchase and ReceiptNote always count and the listed categories never do. Others need a
    /// purchase word in the name, without debit note, return or order.
    /// </summary>
    private static bool IsPurchase(VoucherCategory category, string name)
    {
        if (category == VoucherCategory.Purchase || category == VoucherCategory.ReceiptNote) return true;
        if (category is VoucherCategory.Sales or VoucherCategory.DebitNote or VoucherCategory.CreditNote
            or VoucherCategory.SalesOrder or VoucherCategory.PurchaseOrder) return false;
        var n = name.ToLowerInvariant();
        return (n.Contains("purchase") || n.Contains("grn") || n.Contains("receipt note") || n.Contains("inward supply"))
               && !n.Contains("debit note") && !n.Contains("return") && !n.Contains("order");
    }

    /// <summary>
    /// A DebitNote category always counts; otherwise the name must say debit note, or contain both
    /// purchase and return.
    /// </summary>
    private static bool IsPurchaseReturn(VoucherCategory category, string name)
    {
        if (category == VoucherCategory.DebitNote) return true;
        var n = name.ToLowerInvariant();
        return n.Contains("debit note") || (n.Contains("purchase") && n.Contains("return"));
    }
}
